/*
 * Tests three WinForms settings panels by hosting each in a shown Form, finding child controls by
 * name, driving them as a user would, and checking what they display and what they persist. The
 * general panel test seeds the static GeneralConfiguration, checks that the controls load it,
 * discards unsaved edits, then saves and reads the values back. The Outlook panel test seeds an
 * ini store through FakeAddin, reorders folders with the buttons, and uses a timer to catch and
 * close the modal error box raised while the add-in is stopped. The scrollbar test sends a
 * mouse-up to the track and checks that the thumb and the content move by matching fractions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;

using CRMPluginUtils;
using MicrosoftOutlookPlugin;
using MicrosoftOutlookServiceProvider;
using Xunit;
using ZalmeZo;

namespace Tests
{
  public class SettingsTests
  {
    /// <summary>
    /// Searches all descendants and takes the first match. A missing name throws
    /// IndexOutOfRangeException and a wrong type throws InvalidCastException, so a renamed or
    /// retyped designer control fails the test here.
    /// </summary>
    private static T find<T>(Control control, string name) where T : Control
    {
      return (T)control.Controls.Find(name, true)[0];
    }

    /// <summary>
    /// Pumps pending messages once after Show so that handles exist and load and layout have run
    /// before any assertion. Disposing the returned Form also disposes the hosted control.
    /// </summary>
    private static Form show(Control control)
    {
      Form window = new Form { ClientSize = control.Size };
      window.Controls.Add(control);
      window.Show();
      Application.DoEvents();
      return window;
    }

    private static string describe(CheckedListBox list)
    {
      List<string> items = new List<string>();
      for (int i = 0; i < list.Items.Count; i++)
      {
        // Items are listed in display order and checked ones get a "+" suffix, so checked C and A
        // followed by unchecked B and D gives "C+ A+ B D".
        items.Add(list.Items[i] + (list.GetItemChecked(i) ? "+" : ""));
      }
      return String.Join(" ", items);
    }

    [Fact]
    public void GeneralPanelShowsTheLocalizedSettingsDropsUnsavedEditsAndSavesThem()
    {
      // Static settings outlive the test, so every value asserted later is seeded first.
      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Answer;
      GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers = true;
      GeneralConfiguration.MinCallerIdLengthForContactDetails = 5;
      GeneralConfiguration.StoreCallInformation = true;
      GeneralConfiguration.CreateContactIfNotFound = false;
      GeneralConfiguration.MaxCompareLength = 7;

      GeneralConfigurationControl panel = new GeneralConfigurationControl();
      using (show(panel))
      {
        ComboBox openMode = find<ComboBox>(panel, "comboOpenMode");
        CheckBox largeNumbersOnly = find<CheckBox>(panel, "chkOnlyShowContactDetailsForLargeNumbers");
        MaskedTextBox minLength = find<MaskedTextBox>(panel, "txtMinContactDetailsLength");
        CheckBox journaling = find<CheckBox>(panel, "chkStoreCallInformation");
        CheckBox createContact = find<CheckBox>(panel, "chkCreateContactIfNotFound");
        MaskedTextBox maxCompareLength = find<MaskedTextBox>(panel, "txtMaxDigitLengthToCompare");

        Assert.Equal(LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.OpenModes.OnAnswer"), openMode.Text);
        Assert.Equal(LocalizedResourceManager.GetString("jaldeTra", "GeneralConfigurationControl.grpBoxBehavior.Text"), find<GroupBox>(panel, "grpBoxBehavior").Text);
        // The minimum length field is enabled only while the large-numbers box is checked.
        Assert.True(largeNumbersOnly.Checked && minLength.Enabled && journaling.Checked && !createContact.Checked);
        Assert.Equal("5 7", minLength.Text + " " + maxCompareLength.Text);

        largeNumbersOnly.Checked = false;
        Assert.False(minLength.Enabled);
        journaling.Checked = false;
        // Reloading from the static settings discards both unsaved edits.
        panel.LoadConfiguration();
        Assert.True(largeNumbersOnly.Checked && minLength.Enabled && journaling.Checked);

        minLength.Text = "12";
        journaling.Checked = false;
        createContact.Checked = true;
        maxCompareLength.Text = "3";
        // Combo index i is expected to map to openModes[i]: 0 is Off, 1 is Ring and 2 is Answer.
        // Each Save writes the current selection.
        ContactDetailsOpenModes[] openModes = { ContactDetailsOpenModes.Off, ContactDetailsOpenModes.Ring, ContactDetailsOpenModes.Answer };
        for (int i = 0; i < openModes.Length; i++)
        {
          openMode.SelectedIndex = i;
          panel.Save();
          Assert.Equal(openModes[i], GeneralConfiguration.ContactDetailsOpenMode);
        }
        // The other edits were written by the Save calls in the loop.
        Assert.Equal(12, GeneralConfiguration.MinCallerIdLengthForContactDetails);
        Assert.False(GeneralConfiguration.StoreCallInformation);
        Assert.True(GeneralConfiguration.CreateContactIfNotFound);
        Assert.Equal(3, GeneralConfiguration.MaxCompareLength);

        // Empty masked fields do not overwrite the stored numbers, so the earlier 12 and 3 remain.
        minLength.Text = "";
        maxCompareLength.Text = "";
        panel.Save();
        Assert.Equal(12, GeneralConfiguration.MinCallerIdLengthForContactDetails);
        Assert.Equal(3, GeneralConfiguration.MaxCompareLength);
      }
    }

    [Fact]
    public void OutlookPanelOrdersAndSavesTheEnabledFoldersAndReportsAStoppedAddin()
    {
      FakeAddin.Instance.Folders = new List<ContactFolder> { new ContactFolder("A", "1", "S"), new ContactFolder("B", "2", "S"), new ContactFolder("C", "3", "S"), new ContactFolder("D", "4", "S") };
      FakeAddin.SetRunning(true);
      ConfigurationManager ini = FakeAddin.Ini;
      // Only two folders are enabled, stored in the order C then A.
      ini.SetValue("Microsoft Outlook Plugin", "IsEveryContactFolderEnabled", "False");
      ini.SetValue("Microsoft Outlook Plugin", "EnabledContactFolderCount", "2");
      ini.SetValue("Microsoft Outlook Plugin", "EnabledContactFolder_0", "C");
      ini.SetValue("Microsoft Outlook Plugin", "EnabledContactFolder_1", "A");
      ini.SetValue("Microsoft Outlook Add-in", "ShowFolderSelectionDialog", "False");

      OutlookPluginConfigurationControl panel = new OutlookPluginConfigurationControl();
      Assert.Equal("Microsoft Outlook", panel.GetPluginName());
      Assert.NotNull(panel.GetPluginIcon());
      using (show(panel))
      {
        CheckedListBox list = find<CheckedListBox>(panel, "contactFolderListBox");
        // Enabled folders come first, checked and in stored order, and the rest follow unchecked
        // in add-in order.
        Assert.Equal("C+ A+ B D", describe(list));

        // Moving D up from index 3 gives C A D B. Moving C down from index 0 gives A C D B.
        // Checking index 2 then enables D.
        list.SelectedIndex = 3;
        find<Button>(panel, "moveUpButton").PerformClick();
        list.SelectedIndex = 0;
        find<Button>(panel, "moveDownButton").PerformClick();
        list.SetItemChecked(2, true);
        Assert.Equal("A+ C+ D+ B", describe(list));
        find<CheckBox>(panel, "chkShowFolderSelectionDialog").Checked = true;
        panel.Save();
        Assert.Equal("True", ini.GetValue("Microsoft Outlook Add-in", "ShowFolderSelectionDialog", ""));
        // Checked folders are saved in list order, so unchecked B is left out.
        Assert.Equal(new[] { "A", "C", "D" }, OutlookHelper.GetEnabledContactFolderList().ConvertAll(folder => folder.Path));

        // While the add-in is stopped, refreshing shows a modal message box and PerformClick
        // blocks until it closes. The timer ticks inside that box's message loop, records its text
        // and closes it so the click can return.
        FakeAddin.SetRunning(false);
        string message = null;
        Timer messageBoxCloser = new Timer { Interval = 100 };
        messageBoxCloser.Tick += (sender, e) =>
        {
          foreach (Form form in Application.OpenForms)
          {
            if (form.GetType().Name == "MessageBoxForm")
            {
              // The text is read by reflection from a private field of the message box form.
              message = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
              messageBoxCloser.Stop();
              form.Close();
              return;
            }
          }
        };
        messageBoxCloser.Start();
        find<Button>(panel, "refreshButton").PerformClick();
        messageBoxCloser.Stop();
        // The expected text is the folder-list error format filled in with the not-running reason.
        Assert.Equal(String.Format(LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.MessageBox.Error.GettingContactFolderList"), LocalizedResourceManager.GetString("DotNetScript", "OutlookPluginConfigurationControl.MessageBox.Error.OutlookAddinIsNotRunning")), message);

        // This panel is created while the add-in is stopped, and the timer is restarted to close
        // any box it raises. Saving it must leave the stored list A, C, D unchanged.
        OutlookPluginConfigurationControl stoppedPanel = new OutlookPluginConfigurationControl();
        messageBoxCloser.Start();
        using (show(stoppedPanel))
        {
          stoppedPanel.Save();
        }
        messageBoxCloser.Stop();
        Assert.Equal(new[] { "A", "C", "D" }, OutlookHelper.GetEnabledContactFolderList().ConvertAll(folder => folder.Path));
      }
    }

    [Fact]
    public void ClickingTheTrackBelowTheThumbPagesDownAndHidingTheBarReturnsToTheTop()
    {
      ScrollablePanelControl scrollable = new ScrollablePanelControl();
      using (show(scrollable))
      {
        Panel track = find<Panel>(scrollable, "scrollContainter");
        Panel thumb = find<Panel>(scrollable, "scrollAt");
        Panel content = scrollable.EditablePanel;
        // The scrollbar is shown before the thumb's starting position is recorded.
        scrollable.ShowScrollbar();
        int thumbTop = thumb.Top;
        Assert.Equal(0, content.Top);

        // OnMouseUp is protected, so it is invoked by reflection to simulate a left click 5 pixels
        // above the bottom of the track, below the thumb.
        typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(track, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, track.Height - 5, 0) });

        Assert.True(thumb.Top > thumbTop);
        // The thumb's travel as a share of its free range should match the content's offset as a
        // share of its overflow, within 0.01.
        float thumbShare = (thumb.Top - thumbTop) / (float)(track.Height - thumb.Height - 4);
        float contentShare = -content.Top / (float)(content.Height - scrollable.Height);
        Assert.InRange(contentShare - thumbShare, -0.01, 0.01);

        // Hiding the scrollbar returns the content to the top.
        scrollable.HideScrollbar();
        Assert.Equal(0, content.Top);
      }
    }
  }
}
