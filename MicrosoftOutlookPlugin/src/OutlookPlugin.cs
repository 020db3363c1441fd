/*
 * Connects the phone client and an Outlook add-in in both directions over named pipes. Loader
 * builds a single instance under a lock. The constructor subscribes to the call handler's status
 * events and to outbound call requests, opens a pipe host that accepts call requests from the
 * add-in, and registers the add-in for the current user. Contact lookups and call records travel
 * the other way: each takes the shared lock, checks the add-in's own IsRunning flag, and calls the
 * add-in through a fresh client channel from OutlookHelper. The plugin's own IsRunning flag is set
 * once the host is open, and is cleared by the finalizer or by a failed registration.
 */
using System;
using System.IO;
using System.ServiceModel;

using Microsoft.Win32;

using CRMPluginUtils;

using MyPhonePlugins;

using MicrosoftOutlookServiceProvider;

namespace MicrosoftOutlookPlugin
{
  [CRMPluginLoader]
  public class OutlookPlugin : AbsCallNotifier
  {
    /// <summary>
    /// Guards the creation of the single instance, and serializes the add-in calls with the
    /// finalizer's write to the settings file.
    /// </summary>
    private static object lockObj = new object();
    private static OutlookPlugin instance = null;

    private CRMPluginUtils.ConfigurationManager configurationManager;
    private ServiceHost serviceHost;

    private void registerOutlookAddin()
    {
      // Reads the install folder from the 32-bit view of the machine hive. Without that key no
      // add-in path can be built, so registration stops here.
      RegistryKey threeCXPhoneKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\BRIVOLIA\BRIVOLIAPhone for Windows", false);

      if (threeCXPhoneKey == null)
      {
        throw new ApplicationException("BRIVOLIAPhone for Windows could not be detected.");
      }

      string threeCXPhonedir = threeCXPhoneKey.GetValue("Path") as string;
      threeCXPhoneKey.Close();

      LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Creating Outlook add-in registry entries...");

      // CreateSubKey opens each key that already exists or creates it, so running this again
      // rewrites the same values, and only for the current user.
      RegistryKey threeCXOutlookAddinKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)
        .CreateSubKey(@"Software", RegistryKeyPermissionCheck.ReadWriteSubTree)
        .CreateSubKey(@"Microsoft")
        .CreateSubKey(@"Office")
        .CreateSubKey(@"Outlook")
        .CreateSubKey(@"Addins")
        .CreateSubKey(@"SOLLAVEX.MicrosoftOutlookAddin");

      threeCXOutlookAddinKey.SetValue("Description", @"Allows looking for contact information in Contact folders, and launch calls to contacts using BRIVOLIA with a simple click", RegistryValueKind.String);
      threeCXOutlookAddinKey.SetValue("FriendlyName", @"BRIVOLIA Outlook Add-in", RegistryValueKind.String);
      threeCXOutlookAddinKey.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
      // Points the add-in manifest at the install folder read above. A missing Path value makes
      // Path.Combine throw after the key and its first three values have already been written.
      threeCXOutlookAddinKey.SetValue("Manifest", Path.Combine(threeCXPhonedir, @"BRIVOLIAOutlookAddin", @"BRIVOLIAOutlookAddin.vsto") + @"|vstolocal", RegistryValueKind.String);
      threeCXOutlookAddinKey.Close();

      LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Outlook add-in registry entries successfully created.");
    }

    private void outlookMakeCall(ContactInfo contactInfo)
    {
      // Requests from the add-in arrive through the OutboundCallRequestManager event and are
      // passed on to the base class's MakeCall.
      MakeCall(contactInfo);
    }

    protected override CallStatus doMakeCall(IMyPhoneCallHandler callHandler, string destination)
    {
      // Places the call through the phone's handler and returns the status that the handler
      // reports.
      return callHandler.MakeCall(destination);
    }

    private void callHandler_OnMyPhoneStatusChanged(object sender, MyPhoneStatus status)
    {
      // Handler events are forwarded to the base class's notifiers without being changed.
      onMyPhoneStatusChanged(sender, status);
    }

    private void callHandler_OnCallStatusChanged(object sender, CallStatus callInfo)
    {
      onCallStatusChanged(sender, callInfo);
    }

    [CRMPluginInitializer]
    public static void Loader(IMyPhoneCallHandler callHandler)
    {
      // The first call builds the plugin, and later calls are ignored even when they pass another
      // handler. If the constructor throws, instance stays null and the exception leaves the lock,
      // so a later call tries again.
      lock (lockObj)
      {
        if (instance == null)
        {
          instance = new OutlookPlugin(callHandler);
        }
      }
    }

    /// <summary>
    /// Order matters here. The pipe host is opened before IsRunning is set and before the add-in is
    /// registered. If Open throws, neither step runs and Loader leaves instance null. If registering
    /// throws, the handlers are removed and IsRunning goes back to False, so that only a later
    /// instance handles calls, and the finalizer is suppressed, so that it can't mark that instance
    /// as stopped. The host stays open: under Mono, closing a named-pipe host leaves the next one
    /// in the process unable to serve.
    /// </summary>
    private OutlookPlugin(IMyPhoneCallHandler callHandler)
      :base(@"MicrosoftOutlookPlugin.log", callHandler)
    {
      // The three subscriptions are made before anything can fail, so the catch below can undo all
      // of them.
      callHandler.OnCallStatusChanged += new CallInfoHandler(callHandler_OnCallStatusChanged);

      callHandler.OnMyPhoneStatusChanged += new MyPhoneStatusHandler(callHandler_OnMyPhoneStatusChanged);

      configurationManager = new ConfigurationManager("3CXCRMUser.ini");

      OutboundCallRequestManager.OnOutboundCallRequest += new OutboundCallRequestManager.OutboundCallRequestHandler(outlookMakeCall);

      NetNamedPipeBinding outboundCallRequestServiceProviderBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
      // Mono's named-pipe transport serves only streamed request channels.
      outboundCallRequestServiceProviderBinding.TransferMode = TransferMode.Streamed;

      // The address carries the current process owner's id, as the client address in OutlookHelper
      // does, and the add-in must connect using the same suffix.
      Uri outboundCallRequestServiceProviderReceivedCallUrl = new Uri("net.pipe://localhost/OutboundCallRequestServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId());

      LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Registering server binding to accept connections from Outlook add-in using address: " + outboundCallRequestServiceProviderReceivedCallUrl.OriginalString);

      // The host is given the service type rather than an instance, so it creates the service
      // objects itself.
      serviceHost = new ServiceHost(typeof(OutboundCallRequestServiceProvider), outboundCallRequestServiceProviderReceivedCallUrl);

      serviceHost.AddServiceEndpoint(typeof(IOutboundCallRequestServiceProvider), outboundCallRequestServiceProviderBinding, outboundCallRequestServiceProviderReceivedCallUrl);

      serviceHost.Open();

      // This flag is written to the plugin's section. The add-in's own IsRunning flag lives in the
      // "Microsoft Outlook Add-in" section, and that is the one the call paths below read.
      configurationManager.SetValue("Microsoft Outlook Plugin", "IsRunning", "True");

      try
      {
        registerOutlookAddin();
      }
      catch
      {
        // Removal uses new delegates for the same instance methods; delegate equality matches them
        // to the ones added above.
        OutboundCallRequestManager.OnOutboundCallRequest -= new OutboundCallRequestManager.OutboundCallRequestHandler(outlookMakeCall);
        callHandler.OnCallStatusChanged -= new CallInfoHandler(callHandler_OnCallStatusChanged);
        callHandler.OnMyPhoneStatusChanged -= new MyPhoneStatusHandler(callHandler_OnMyPhoneStatusChanged);
        configurationManager.SetValue("Microsoft Outlook Plugin", "IsRunning", "False");
        GC.SuppressFinalize(this);
        // Rethrows the original exception so that Loader leaves instance null.
        throw;
      }
    }

    ~OutlookPlugin()
    {
      lock (lockObj)
      {
        // The null check covers a constructor that failed before the settings manager was
        // assigned. The finalizer still runs for such an object unless finalization was
        // suppressed.
        if (configurationManager != null)
        {
          configurationManager.SetValue("Microsoft Outlook Plugin", "IsRunning", "False");
        }
      }
    }

    protected override ContactInfo onShowContact(string contactNumber, bool createIfNotFound)
    {
      if (GeneralConfiguration.IsDebugEnabled)
      {
        LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "onShowContactRecord for contactNumber=" + contactNumber);
      }

      lock (lockObj)
      {
        // Checks the add-in's flag, not the one this plugin writes, and fails at once with a
        // localized message when the Outlook side is not up.
        if (configurationManager.GetValue("Microsoft Outlook Add-in", "IsRunning", "False") != "True")
        {
          throw new ApplicationException(LocalizedResourceManager.GetString("DotNetScript", "OutlookPlugin.Error.OutlookAddinIsNotRunning"));
        }

        try
        {
          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Getting Service Provider");
          }

          // Each lookup opens its own channel and closes it after the single call.
          IOutlookServiceProvider outlookServiceProvider = OutlookHelper.GetServiceProvider();

          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Invoking add-in method via RPC");
          }

          outlookServiceProvider.ShowContactRecord(contactNumber, createIfNotFound);
          ((IClientChannel)outlookServiceProvider).Close();

          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "RPC method invocation complete");
          }
          // The add-in shows or creates the record itself, so no ContactInfo is returned to the
          // caller.
          return null;
        }
        catch (FaultException e)
        {
          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "RPC method invocation error - FaultException: " + ErrorHelper.GetErrorDescription(e));
          }

          // Only service faults are wrapped into ApplicationException; other communication
          // exceptions pass through unchanged.
          throw new ApplicationException("Error connecting to Microsoft Outlook.", e);
        }
      }
    }

    protected override void onStoreCallInformation(CallInformation callInformation)
    {
      if (GeneralConfiguration.IsDebugEnabled)
      {
        LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "onStoreCallInformation for contactNumber=" + callInformation.ContactNumber);
      }

      // Uses the same lock, flag check, channel handling and fault wrapping as onShowContact. The
      // call record goes to the add-in and nothing comes back.
      lock (lockObj)
      {
        if (configurationManager.GetValue("Microsoft Outlook Add-in", "IsRunning", "False") != "True")
        {
          throw new ApplicationException(LocalizedResourceManager.GetString("DotNetScript", "OutlookPlugin.Error.OutlookAddinIsNotRunning"));
        }

        try
        {
          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Getting Service Provider");
          }

          IOutlookServiceProvider outlookServiceProvider = OutlookHelper.GetServiceProvider();

          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Invoking add-in method via RPC");
          }

          outlookServiceProvider.StoreCallInformation(callInformation);
          ((IClientChannel)outlookServiceProvider).Close();

          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "RPC method invocation complete");
          }
        }
        catch (FaultException e)
        {
          if (GeneralConfiguration.IsDebugEnabled)
          {
            LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "RPC method invocation error - FaultException: " + ErrorHelper.GetErrorDescription(e));
          }

          throw new ApplicationException("Error connecting to Microsoft Outlook.", e);
        }
      }
    }
  }
}
