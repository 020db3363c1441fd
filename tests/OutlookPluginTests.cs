/*
 * Drives OutlookPlugin through its Loader, the way the phone client does, with FakePhone reporting
 * call statuses and FakeAddin receiving the plug-in's pipe calls. The fixture runs two starts once
 * for the whole class: one without the install key, which is expected to fail and write nothing,
 * and one with it. The tests check the registry entries and IsRunning flags the start leaves, that
 * a dial request arriving on the pipe reaches only the phone that loaded, and the contact pop-up
 * and journaling rules. They also check that pop-ups and journaling leave no extra channels open
 * on OutlookHelper's factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;

using CRMPluginUtils;
using MicrosoftOutlookPlugin;
using MicrosoftOutlookServiceProvider;
using Microsoft.Win32;
using MyPhonePlugins;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Loads the plug-in the way the phone client does. Loader keeps one instance per process, so
  /// the start without the install key is tried first, then the real start, once for all tests.
  /// </summary>
  public class PluginFixture : IDisposable
  {
    public const string PhoneKey = @"SOFTWARE\BRIVOLIA\BRIVOLIAPhone for Windows";
    /// <summary>
    /// The add-in's registration under HKCU; the first test reads its LoadBehavior and Manifest
    /// values.
    /// </summary>
    public const string AddinKey = @"Software\Microsoft\Office\Outlook\Addins\SOLLAVEX.MicrosoftOutlookAddin";

    public Exception StartErrorWithoutInstallKey;
    public bool AddinKeyWrittenWithoutInstallKey;
    public FakePhone Phone = new FakePhone();
    /// <summary>
    /// This phone is handed to the start that fails, so the dial test can check that it never
    /// dials.
    /// </summary>
    public FakePhone PhoneOfFailedStart = new FakePhone();

    public static RegistryKey Hklm()
    {
      return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
    }

    public static RegistryKey Hkcu()
    {
      return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
    }

    public PluginFixture()
    {
      // SetRunning reads Ini, which runs FakeAddin's static initializers, so Instance's pipe host
      // is open before the plug-in starts. The True flag also lets calls reach that host.
      FakeAddin.SetRunning(true);
      // The whole key is removed, and false means no error if it is absent, so the first start
      // finds no install key.
      Hklm().DeleteSubKeyTree(@"SOFTWARE\BRIVOLIA", false);
      Hkcu().DeleteSubKeyTree(AddinKey, false);
      // Record.Exception keeps the fixture going and holds the failure for the first test to
      // inspect.
      StartErrorWithoutInstallKey = Record.Exception(() => OutlookPlugin.Loader(PhoneOfFailedStart));
      AddinKeyWrittenWithoutInstallKey = Hkcu().OpenSubKey(AddinKey) != null;

      // The Manifest assertion builds its expected path from this Path value.
      Hklm().CreateSubKey(PhoneKey).SetValue("Path", "/opt/phone");
      OutlookPlugin.Loader(Phone);
      // Runs pending finalizers here, before any test. As the first test shows, OutlookPlugin's
      // finalizer writes the plug-in's IsRunning flag.
      GC.Collect();
      GC.WaitForPendingFinalizers();
    }

    public void Dispose()
    {
      Hklm().DeleteSubKeyTree(@"SOFTWARE\BRIVOLIA", false);
      Hkcu().DeleteSubKeyTree(AddinKey, false);
    }
  }

  public class OutlookPluginTests : IClassFixture<PluginFixture>
  {
    private PluginFixture plugin;
    /// <summary>
    /// xUnit builds a new instance of this class for each test, so the constructor clears the
    /// shared add-in's lists and restores its IsRunning flag, which the pop-up test sets to False.
    /// </summary>
    private FakeAddin addin = FakeAddin.Instance;

    public OutlookPluginTests(PluginFixture plugin)
    {
      this.plugin = plugin;
      addin.ShownContacts.Clear();
      addin.StoredCalls.Clear();
      FakeAddin.SetRunning(true);
    }

    /// <summary>
    /// Counts the open channels of OutlookHelper's factory, which Mono keeps in opened_channels.
    /// </summary>
    private static int openChannelCount()
    {
      // A null factory means no channel has been created yet, so the count is 0.
      object factory = typeof(OutlookHelper).GetField("channelFactory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      if (factory == null)
      {
        return 0;
      }
      // Only channels still in the Opened state are counted, so channels that were closed after
      // use do not add to the total.
      List<IClientChannel> channels = (List<IClientChannel>)typeof(ChannelFactory).GetField("opened_channels", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(factory);
      return channels.FindAll(channel => channel.State == CommunicationState.Opened).Count;
    }

    [Fact]
    public void StartFailsWithoutThePhoneInstallKeyThenRegistersTheAddinAndMarksItselfRunning()
    {
      Assert.IsType<ApplicationException>(plugin.StartErrorWithoutInstallKey);
      Assert.EndsWith("could not be detected.", plugin.StartErrorWithoutInstallKey.Message);
      Assert.False(plugin.AddinKeyWrittenWithoutInstallKey);

      RegistryKey addinKey = PluginFixture.Hkcu().OpenSubKey(PluginFixture.AddinKey);
      Assert.Equal(3, addinKey.GetValue("LoadBehavior"));
      // The manifest path is the install Path, plus a folder and a file, followed by "|vstolocal".
      Assert.Equal(Path.Combine("/opt/phone", "BRIVOLIAOutlookAddin", "BRIVOLIAOutlookAddin.vsto") + "|vstolocal", addinKey.GetValue("Manifest"));
      Assert.Equal("True", FakeAddin.Ini.GetValue("Microsoft Outlook Plugin", "IsRunning", ""));

      object instance = typeof(OutlookPlugin).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
      // Calling Finalize through reflection checks the shutdown write at once, without waiting for
      // the garbage collector.
      typeof(OutlookPlugin).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(instance, null);
      Assert.Equal("False", FakeAddin.Ini.GetValue("Microsoft Outlook Plugin", "IsRunning", ""));
    }

    [Fact]
    public void DialRequestFromTheAddinMakesThePhoneCallTheContact()
    {
      // Security mode None and Streamed transfer, the same binding that both add-in hosts use.
      NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { TransferMode = TransferMode.Streamed };
      IOutboundCallRequestServiceProvider plugin = new ChannelFactory<IOutboundCallRequestServiceProvider>(binding, "net.pipe://localhost/OutboundCallRequestServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId()).CreateChannel();

      // The operation is not one-way, so this call returns only after the plug-in has handled it,
      // and Dialed can be checked right away.
      plugin.MakeCall(new ContactInfo { ContactNumber = "5551234" });

      Assert.Contains("5551234", this.plugin.Phone.Dialed);
      // A failed start must leave its phone unsubscribed from dial requests.
      Assert.Empty(this.plugin.PhoneOfFailedStart.Dialed);
    }

    [Fact]
    public void ContactPopsUpOncePerIncomingCallAsTheOpenModeAndLengthRuleSay()
    {
      FakePhone phone = plugin.Phone;
      // Baseline count, compared again after the pop-ups, so that each pipe call is seen to leave
      // no channel open.
      int openChannels = openChannelCount();
      GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers = false;
      GeneralConfiguration.CreateContactIfNotFound = true;

      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Ring;
      // Ring mode: call 1 pops up on Ringing and not again on Connected, because ContactShown is
      // set. Outgoing call 2 never pops up.
      phone.Report("1", CallState.Ringing, true, "1001");
      phone.Report("1", CallState.Connected, true, "1001");
      phone.Report("2", CallState.Dialing, false, "1002");
      phone.Report("2", CallState.Connected, false, "1002");

      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Answer;
      // Answer mode: Ringing shows nothing, and Connected shows 1003.
      phone.Report("3", CallState.Ringing, true, "1003");
      phone.Report("3", CallState.Connected, true, "1003");

      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Off;
      phone.Report("4", CallState.Ringing, true, "1004");
      phone.Report("4", CallState.Connected, true, "1004");

      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Ring;
      GeneralConfiguration.CreateContactIfNotFound = false;
      GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers = true;
      GeneralConfiguration.MinCallerIdLengthForContactDetails = 4;
      // With the length rule on, "1005" has 4 characters, which is not more than 4, so it is
      // skipped. "10006" has 5 and is shown without " create", since CreateContactIfNotFound is
      // now false.
      phone.Report("5", CallState.Ringing, true, "1005");
      phone.Report("6", CallState.Ringing, true, "10006");

      Assert.Equal(new[] { "1001 create", "1003 create", "10006" }, addin.ShownContacts);
      Assert.Equal(openChannels, openChannelCount());

      FakeAddin.SetRunning(false);
      // Call 7 qualifies, but the plug-in refuses to contact an add-in marked as not running.
      // onCallStatusChanged catches that and logs "Error handling call 7: " followed by the
      // localized message.
      phone.Report("7", CallState.Ringing, true, "10007");
      Assert.Equal(3, addin.ShownContacts.Count);
      string log = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MicrosoftOutlookPlugin.log"));
      Assert.Contains("Error handling call 7: " + LocalizedResourceManager.GetString("DotNetScript", "OutlookPlugin.Error.OutlookAddinIsNotRunning"), log);
    }

    [Fact]
    public void EndedCallsAreJournaledWhenJournalingIsOn()
    {
      FakePhone phone = plugin.Phone;
      // Off keeps pop-ups out of this test, so only StoreCallInformation reaches the add-in.
      GeneralConfiguration.ContactDetailsOpenMode = ContactDetailsOpenModes.Off;
      int openChannels = openChannelCount();

      GeneralConfiguration.StoreCallInformation = false;
      phone.Report("10", CallState.Dialing, false, "2000");
      // With journaling off, ending call 10 sends nothing to the add-in.
      phone.Report("10", CallState.Ended, false, "2000");
      Assert.Empty(addin.StoredCalls);

      GeneralConfiguration.StoreCallInformation = true;
      phone.Report("11", CallState.Ringing, true, "2001");
      // Connected sets IsAnswered on call 11's record, and that value is carried into the journal
      // entry when the call ends.
      phone.Report("11", CallState.Connected, true, "2001");
      phone.Report("11", CallState.Ended, true, "2001");
      // Call 12 never connects, so its entry is outgoing and unanswered.
      phone.Report("12", CallState.Dialing, false, "2002");
      phone.Report("12", CallState.Ended, false, "2002");

      Assert.Equal(2, addin.StoredCalls.Count);
      Assert.Equal(openChannels, openChannelCount());
      CallInformation answered = addin.StoredCalls[0];
      Assert.Equal("2001", answered.ContactNumber);
      Assert.True(answered.IsIncoming && answered.IsAnswered);
      // StartTime is taken when the first status creates the record and EndTime when Ended
      // arrives; FakePhone's 100 ms pause before each report keeps them apart.
      Assert.True(answered.StartTime <= answered.EndTime);
      CallInformation unanswered = addin.StoredCalls[1];
      Assert.Equal("2002", unanswered.ContactNumber);
      Assert.False(unanswered.IsIncoming || unanswered.IsAnswered);
    }
  }
}
