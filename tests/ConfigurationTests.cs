/*
 * Checks two things. First, separate ConfigurationManager instances see one file, keep equal keys
 * apart by section and match a key only in full. Second, the general settings panel raises
 * OnControlChanged for a user edit but not while it loads its values. The assembly attribute turns
 * off parallel test runs, because the tests share ini files, registry keys and pipes.
 */
using System;
using System.IO;
using System.Windows.Forms;

using CRMPluginUtils;
using Xunit;
using ZalmeZo;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  public class ConfigurationTests
  {
    [Fact]
    public void IniValuesAreSharedBetweenInstancesAndKeptApartBySectionAndKey()
    {
      string fileName = "ConfigurationTests.ini";
      // Deleting the file first means every default-value assertion below depends only on the
      // writes made in this test.
      File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fileName));
      ConfigurationManager writer = new ConfigurationManager(fileName);
      writer.SetValue("A", "Key", "1");
      writer.SetValue("B", "Key", "2");
      // SetValue inserts right after the section header, so the file becomes [A], KeyLonger=3,
      // Key=1, [B], Key=2. findKey matches key plus "=", so the next write replaces only "Key=1"
      // with "Key=4".
      writer.SetValue("A", "KeyLonger", "3");
      writer.SetValue("A", "Key", "4");

      // A fresh instance reads the same file, because nothing is cached.
      ConfigurationManager reader = new ConfigurationManager(fileName);
      Assert.Equal("4", reader.GetValue("A", "Key", "none"));
      Assert.Equal("2", reader.GetValue("B", "Key", "none"));
      Assert.Equal("3", reader.GetValue("A", "KeyLonger", "none"));
      // B has Key but not KeyLonger, and section C does not exist, so both lookups fall back to
      // the default.
      Assert.Equal("none", reader.GetValue("B", "KeyLonger", "none"));
      Assert.Equal("none", reader.GetValue("C", "Key", "none"));
    }

    [Fact]
    public void LoadingTheSettingsPanelRaisesNoChangeButAnEditDoes()
    {
      using (GeneralConfigurationControl control = new GeneralConfigurationControl())
      {
        int changes = 0;
        control.OnControlChanged += (sender, e) => changes++;

        // The count stays at 0 only if loading sets the controls while notifications are disabled.
        control.LoadConfiguration();
        Assert.Equal(0, changes);

        // The checkbox is found by its Name, searching nested children as well.
        CheckBox journaling = (CheckBox)control.Controls.Find("chkStoreCallInformation", true)[0];
        journaling.Checked = !journaling.Checked;
        Assert.Equal(1, changes);
      }
    }
  }
}
