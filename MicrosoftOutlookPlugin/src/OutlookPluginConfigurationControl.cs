/*
 * Settings panel for choosing which Outlook contact folders to search, in what order, and whether
 * the folder selection dialog is shown. Construction fills in the localized labels and the
 * checkbox while change notifications are suppressed. Loading the control triggers a refresh,
 * which fetches the folders from the add-in and lists the enabled ones first (checked, in saved
 * order), followed by the rest unchecked. The user can check items and move them up or down, and
 * every edit notifies the host. Save writes the checkbox value and, when a list was loaded, the
 * checked paths in display order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceModel;
using System.Windows.Forms;

using CRMPluginUtils;
using MicrosoftOutlookServiceProvider;

namespace MicrosoftOutlookPlugin
{
  public partial class OutlookPluginConfigurationControl : PluginConfigurationControl
  {
    private ConfigurationManager configurationManager = new ConfigurationManager("3CXCRMUser.ini");

    public OutlookPluginConfigurationControl()
    {
      InitializeComponent();
      loadLabelsFromResources();
      loadInitialValues();
    }

    private void loadLabelsFromResources()
    {
      lblFolderListExplanation.Text = LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.lblFolderListExplanation.Text");

      chkShowFolderSelectionDialog.Text = LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.chkShowFolderSelectionDialog.Text");

      toolTipProvider.SetToolTip(infoPictureShowFolderSelection, LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.chkShowFolderSelectionDialog.InfoText"));
      // The checkbox auto-sizes to its localized text, so the icon is moved to sit 6 px past its
      // right edge: at X 3 with width 165, the icon lands at X 174.
      infoPictureShowFolderSelection.Location = new Point(6+chkShowFolderSelectionDialog.Location.X+chkShowFolderSelectionDialog.Width, infoPictureShowFolderSelection.Location.Y);
    }

    private void loadInitialValues()
    {
      try
      {
        // Setting Checked fires CheckedChanged, so notifications are suppressed here to keep
        // loaded values from being reported as user edits; finally turns them back on even if
        // reading the settings throws.
        disableNotifications();

        // A missing key leaves the box unchecked, overriding the designer's checked default.
        chkShowFolderSelectionDialog.Checked = (configurationManager.GetValue("Microsoft Outlook Add-in", "ShowFolderSelectionDialog", "False") == "True");
      }
      finally
      {
        enableNotifications();
      }
    }

    private void OutlookPluginConfigurationControl_Load(object sender, EventArgs e)
    {
      // Fills the folder list as soon as the control loads, by running the same handler the
      // Refresh button uses.
      refreshButton.PerformClick();
    }

    public override Image GetPluginIcon()
    {
      return Properties.Resources.OutlookPlugin;
    }

    public override string GetPluginName()
    {
      return "Microsoft Outlook";
    }

    public override void LoadConfiguration()
    {
      loadInitialValues();
    }

    public override void Save()
    {
      configurationManager.SetValue("Microsoft Outlook Add-in", "ShowFolderSelectionDialog", chkShowFolderSelectionDialog.Checked ? "True" : "False");

      // An empty list was never loaded from the add-in, so the saved folder choices are kept.
      if (contactFolderListBox.Items.Count == 0)
      {
        return;
      }

      int checkedFoldersCount = 0;
      for (int i = 0; i < contactFolderListBox.Items.Count; i++)
      {
        if (contactFolderListBox.GetItemChecked(i))
        {
          // Checked paths are renumbered without gaps: items [A checked, B, C checked] save
          // EnabledContactFolder_0=A and EnabledContactFolder_1=C.
          configurationManager.SetValue("Microsoft Outlook Plugin", "EnabledContactFolder_" + checkedFoldersCount.ToString(), contactFolderListBox.Items[i].ToString());
          checkedFoldersCount++;
        }
      }

      // A loaded list always switches to the explicit list, even when no folder is checked. In that
      // case the saved count is 0 and no folders are searched.
      configurationManager.SetValue("Microsoft Outlook Plugin", "IsEveryContactFolderEnabled", "False");
      // The count matches the number written above. Keys left over from a longer earlier save are
      // not read, because readers loop only up to this count.
      configurationManager.SetValue("Microsoft Outlook Plugin", "EnabledContactFolderCount", contactFolderListBox.CheckedItems.Count.ToString());
    }

    private void chkShowFolderSelectionDialog_CheckedChanged(object sender, EventArgs e)
    {
      notifyControlChanged();
    }

    private void contactFolderListBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      // Example: with 3 items and index 2 selected, Up is enabled and Down is disabled; with no
      // selection (-1), both are disabled.
      moveUpButton.Enabled = (contactFolderListBox.SelectedIndex > 0);
      moveDownButton.Enabled = ((contactFolderListBox.SelectedIndex >= 0) && (contactFolderListBox.SelectedIndex < (contactFolderListBox.Items.Count - 1)));
      notifyControlChanged();
    }

    private void moveUpButton_Click(object sender, EventArgs e)
    {
      int currentIndex = contactFolderListBox.SelectedIndex;
      string item = contactFolderListBox.Items[currentIndex].ToString();
      bool itemIsChecked = contactFolderListBox.GetItemChecked(currentIndex);

      contactFolderListBox.Items.RemoveAt(currentIndex);
      // Insert adds the item unchecked, so its checked state is restored next. Setting
      // SelectedIndex raises SelectedIndexChanged, which updates the buttons again.
      contactFolderListBox.Items.Insert(currentIndex - 1, item);
      contactFolderListBox.SetItemChecked(currentIndex - 1, itemIsChecked);
      contactFolderListBox.SelectedIndex = currentIndex - 1;

      notifyControlChanged();
    }

    private void moveDownButton_Click(object sender, EventArgs e)
    {
      int currentIndex = contactFolderListBox.SelectedIndex;
      string item = contactFolderListBox.Items[currentIndex].ToString();
      bool itemIsChecked = contactFolderListBox.GetItemChecked(currentIndex);

      contactFolderListBox.Items.RemoveAt(currentIndex);
      // Down is enabled only when the item is not the last one, so currentIndex + 1 is always a
      // valid position.
      contactFolderListBox.Items.Insert(currentIndex + 1, item);
      contactFolderListBox.SetItemChecked(currentIndex + 1, itemIsChecked);
      contactFolderListBox.SelectedIndex = currentIndex + 1;

      notifyControlChanged();
    }

    private void refreshButton_Click(object sender, EventArgs e)
    {
      try
      {
        Cursor = Cursors.WaitCursor;

        // This reads the add-in's flag; when it is not "True", the error is shown in the message
        // box below and the list is left as it was.
        if (configurationManager.GetValue("Microsoft Outlook Add-in", "IsRunning", "False") != "True")
        {
          throw new ApplicationException(LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.MessageBox.Error.OutlookAddinIsNotRunning"));
        }

        OutlookHelper.RefreshContactFolderList(OutlookHelper.GetServiceProvider());

        List<ContactFolder> contactFolderList = OutlookHelper.GetContactFolderList();
        List<ContactFolder> enabledContactFolderList = OutlookHelper.GetEnabledContactFolderList();

        // The list is cleared only after the fetch has succeeded, so a failed refresh keeps the
        // old items.
        contactFolderListBox.Items.Clear();

        foreach (ContactFolder contactFolder in enabledContactFolderList)
        {
          contactFolderListBox.Items.Add(contactFolder.Path, true);
        }

        foreach (ContactFolder contactFolder in contactFolderList)
        {
          // The enabled list holds the same objects as the full list, so Contains finds them even
          // if equality is by reference.
          if (!enabledContactFolderList.Contains(contactFolder))
          {
            contactFolderListBox.Items.Add(contactFolder.Path, false);
          }
        }

        if (contactFolderListBox.Items.Count > 0)
        {
          // Selecting the first item raises SelectedIndexChanged, which sets the move buttons'
          // state.
          contactFolderListBox.SelectedIndex = 0;
        }

        notifyControlChanged();
      }
      catch (Exception ex)
      {
        // Any failure, including one thrown by the service, is shown with its message inside the
        // localized text.
        MessageBox.Show(String.Format(LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.MessageBox.Error.GettingContactFolderList"), ex.Message), "BRIVOLIA Outlook Plug-in", MessageBoxButtons.OK, MessageBoxIcon.Information);
      }
      finally
      {
        Cursor = Cursors.Default;
      }
    }
  }
}
