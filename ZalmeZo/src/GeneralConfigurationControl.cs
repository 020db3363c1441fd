/*
 * Edits the general plugin settings held in GeneralConfiguration. The constructor localizes the
 * captions and then copies the stored values into the controls, and LoadConfiguration repeats only
 * that copying. Save writes the control states back. Every change handler calls
 * notifyControlChanged. The combo box index and the ContactDetailsOpenModes value are translated
 * by position in both directions, so the item order in loadInitialValues and the mapping in Save
 * must stay aligned.
 */
namespace ZalmeZo
{
    using System;
    using System.Data;
    using System.Drawing;
    using System.Text;
    using System.Windows.Forms;
    using CRMPluginUtils;

    public partial class GeneralConfigurationControl : PluginConfigurationPartControl
    {
          private void loadLabelsFromResources()
        {
            grpBoxOpenMode.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.grpBoxOpenMode.Text");
            grpBoxBehavior.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.grpBoxBehavior.Text");
            lblOpenMode.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.lblOpenMode.Text");
            chkOnlyShowContactDetailsForLargeNumbers.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.chkOnlyShowContactDetailsForLargeNumbers.Text");
            chkStoreCallInformation.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.chkStoreCallInformation.Text");
            chkCreateContactIfNotFound.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.chkCreateContactIfNotFound.Text");
            lblMaxDigitLengthToCompare.Text = LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.lblMaxDigitLengthToCompare.Text");
            // Label AutoSize lets a translated caption change its width, so the box is moved to 6
            // px past the label's right edge. With the designer label at X 6 and width 161, this
            // gives 6 + 6 + 161 = 173, the designer position.
            txtMaxDigitLengthToCompare.Location = new Point((6 + lblMaxDigitLengthToCompare.Location.X + lblMaxDigitLengthToCompare.Width), txtMaxDigitLengthToCompare.Location.Y);
        }

        private void loadInitialValues()
        {
            try
            {
                // Setting SelectedIndex, Checked and Text below fires the change handlers. The
                // finally block makes sure enableNotifications runs even if reading a setting
                // throws.
                disableNotifications();

                // This also runs from LoadConfiguration, so the list is cleared first; without
                // that the three modes would be added again.
                comboOpenMode.Items.Clear();
                comboOpenMode.Items.Add(LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.OpenModes.DontOpen"));
                comboOpenMode.Items.Add(LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.OpenModes.OnRing"));
                comboOpenMode.Items.Add(LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.OpenModes.OnAnswer"));
                // Off selects index 0 and Answer selects index 2. Any other value, Ring included,
                // falls to index 1, matching the item order just built.
                switch (GeneralConfiguration.ContactDetailsOpenMode)
                {
                    case ContactDetailsOpenModes.Off:
                        comboOpenMode.SelectedIndex = 0;
                        break;
                    case ContactDetailsOpenModes.Answer:
                        comboOpenMode.SelectedIndex = 2;
                        break;
                    default:
                        comboOpenMode.SelectedIndex = 1;
                        break;
                }

                chkOnlyShowContactDetailsForLargeNumbers.Checked = GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers;
                txtMinContactDetailsLength.Text = GeneralConfiguration.MinCallerIdLengthForContactDetails.ToString();
                // The length box is editable only while its checkbox is set.
                // chkOnlyShowContactDetailsForLargeNumbers_CheckedChanged keeps the two in step
                // after loading.
                txtMinContactDetailsLength.Enabled = chkOnlyShowContactDetailsForLargeNumbers.Checked;

                chkStoreCallInformation.Checked = GeneralConfiguration.StoreCallInformation;
                chkCreateContactIfNotFound.Checked = GeneralConfiguration.CreateContactIfNotFound;

                txtMaxDigitLengthToCompare.Text = GeneralConfiguration.MaxCompareLength.ToString();
            }
            finally
            {
                enableNotifications();
            }
        }

        public GeneralConfigurationControl()
        {
            InitializeComponent();

            loadLabelsFromResources();
            loadInitialValues();
        }

        public override void LoadConfiguration()
        {
            loadInitialValues();
        }

        public override void Save()
        {
            // Index 0 saves Off and index 1 saves Ring. Any other index, including -1 when nothing
            // is selected, saves Answer.
            GeneralConfiguration.ContactDetailsOpenMode = comboOpenMode.SelectedIndex == 0 ? ContactDetailsOpenModes.Off : (comboOpenMode.SelectedIndex == 1 ? ContactDetailsOpenModes.Ring : ContactDetailsOpenModes.Answer);
            GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers = chkOnlyShowContactDetailsForLargeNumbers.Checked;
            // The "99" mask allows at most two digits, so saved lengths stay within 0 to 99. Its
            // digits are optional, so an emptied box keeps the saved length.
            int minCallerIdLength;
            if (Int32.TryParse(txtMinContactDetailsLength.Text, out minCallerIdLength))
            {
                GeneralConfiguration.MinCallerIdLengthForContactDetails = minCallerIdLength;
            }

            GeneralConfiguration.StoreCallInformation = chkStoreCallInformation.Checked;
            GeneralConfiguration.CreateContactIfNotFound = chkCreateContactIfNotFound.Checked;

            int maxCompareLength;
            // As with the minimum length, text that does not parse leaves MaxCompareLength
            // unchanged.
            if (Int32.TryParse(txtMaxDigitLengthToCompare.Text, out maxCompareLength))
            {
                GeneralConfiguration.MaxCompareLength = maxCompareLength;
            }
        }

        /// <summary>
        /// These handlers only report that something changed. No setting is written until Save
        /// reads the controls.
        /// </summary>
        private void comboOpenMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            notifyControlChanged();
        }

        /// <summary>
        /// Both masked boxes share this handler. Selecting all on focus means typed digits replace
        /// the whole value.
        /// </summary>
        private void maskedTextBox_GotFocus(object sender, EventArgs e)
        {
            (sender as MaskedTextBox).SelectAll();
        }

        private void maskedTextBox_TextChanged(object sender, EventArgs e)
        {
            notifyControlChanged();
        }

        private void chkOnlyShowContactDetailsForLargeNumbers_CheckedChanged(object sender, EventArgs e)
        {
            txtMinContactDetailsLength.Enabled = chkOnlyShowContactDetailsForLargeNumbers.Checked;
            notifyControlChanged();
        }

        private void chkStoreCallInformation_CheckedChanged(object sender, EventArgs e)
        {
            notifyControlChanged();
        }

        private void chkCreateContactIfNotFound_CheckedChanged(object sender, EventArgs e)
        {
            notifyControlChanged();
        }
    }
}
