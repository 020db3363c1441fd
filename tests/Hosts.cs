using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;

using CRMPluginUtils;
using MicrosoftOutlookServiceProvider;
using MyPhonePlugins;

namespace Tests
{
  /// <summary>
  /// Plays the phone client: records the calls it is asked to make and reports call statuses.
  /// </summary>
  public class FakePhone : IMyPhoneCallHandler
  {
    public List<string> Dialed = new List<string>();

    public event CallInfoHandler OnCallStatusChanged;
    public event MyPhoneStatusHandler OnMyPhoneStatusChanged { add { } remove { } }

    public CallStatus MakeCall(string destination)
    {
      Dialed.Add(destination);
      return new CallStatus { CallID = "out", State = CallState.Dialing, OtherPartyNumber = destination };
    }

    /// <summary>
    /// Paced like a real phone: under Mono a pipe call that follows the last one within a few
    /// milliseconds can be reset while the server side is still closing the last connection.
    /// </summary>
    public void Report(string callId, CallState state, bool incoming, string number)
    {
      Thread.Sleep(100);
      OnCallStatusChanged(this, new CallStatus { CallID = callId, State = state, Incoming = incoming, OtherPartyNumber = number });
    }
  }

  /// <summary>
  /// Plays the Outlook add-in: serves IOutlookServiceProvider on its pipe for the whole test run,
  /// since under Mono a pipe call that nobody serves never returns.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
  public class FakeAddin : IOutlookServiceProvider
  {
    public static readonly FakeAddin Instance = start();
    public static readonly ConfigurationManager Ini = new ConfigurationManager("3CXCRMUser.ini");

    public List<string> ShownContacts = new List<string>();
    public List<CallInformation> StoredCalls = new List<CallInformation>();
    public List<ContactFolder> Folders = new List<ContactFolder>();

    private static FakeAddin start()
    {
      FakeAddin addin = new FakeAddin();
      NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { TransferMode = TransferMode.Streamed };
      ServiceHost host = new ServiceHost(addin);
      host.AddServiceEndpoint(typeof(IOutlookServiceProvider), binding, "net.pipe://localhost/OutlookServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId());
      host.Open();
      return addin;
    }

    public static void SetRunning(bool isRunning)
    {
      Ini.SetValue("Microsoft Outlook Add-in", "IsRunning", isRunning.ToString());
    }

    public void ShowContactRecord(string contactNumber, bool createIfNotFound)
    {
      ShownContacts.Add(contactNumber + (createIfNotFound ? " create" : ""));
    }

    public void StoreCallInformation(CallInformation callInformation)
    {
      StoredCalls.Add(callInformation);
    }

    public List<ContactFolder> GetContactFolderList()
    {
      return Folders;
    }
  }
}
