using System;

using MyPhonePlugins;

namespace CRMPluginUtils
{
  /// <summary>
  /// Base of the CRM plug-ins: turns the phone client's call events into contact pop-ups and call
  /// records, and places the calls that the CRM asks for.
  /// </summary>
  public abstract class AbsCallNotifier
  {
    private string logFileName;
    private IMyPhoneCallHandler callHandler;

    protected AbsCallNotifier(string logFileName, IMyPhoneCallHandler callHandler)
    {
      this.logFileName = logFileName;
      this.callHandler = callHandler;
    }

    protected abstract CallStatus doMakeCall(IMyPhoneCallHandler callHandler, string destination);

    protected abstract ContactInfo onShowContact(string contactNumber, bool createIfNotFound);

    protected abstract void onStoreCallInformation(CallInformation callInformation);

    protected CallStatus MakeCall(ContactInfo contactInfo)
    {
      return doMakeCall(callHandler, contactInfo.ContactNumber);
    }

    protected void onMyPhoneStatusChanged(object sender, MyPhoneStatus status)
    {
    }

    protected void onCallStatusChanged(object sender, CallStatus callInfo)
    {
    }
  }
}
