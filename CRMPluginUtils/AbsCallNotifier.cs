using System;
using System.Collections.Generic;

using MyPhonePlugins;

namespace CRMPluginUtils
{
  /// <summary>
  /// Base of the CRM plug-ins: turns the phone client's call events into contact pop-ups and call
  /// records, following GeneralConfiguration, and places the calls that the CRM asks for.
  /// </summary>
  public abstract class AbsCallNotifier
  {
    /// <summary>
    /// What is known of one call between its first status and its end.
    /// </summary>
    private class CallRecord
    {
      public bool ContactShown;
      public bool IsAnswered;
      public DateTime StartTime = DateTime.Now;
    }

    private string logFileName;
    private IMyPhoneCallHandler callHandler;
    private Dictionary<string, CallRecord> calls = new Dictionary<string, CallRecord>();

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
      LogHelper.Log(Environment.SpecialFolder.ApplicationData, logFileName, "Phone status changed to " + status);
    }

    /// <summary>
    /// Shows the caller's contact once per incoming call, on ring or on answer as the open mode
    /// says, and journals every call when it ends. Errors are logged, not passed to the phone.
    /// </summary>
    protected void onCallStatusChanged(object sender, CallStatus callInfo)
    {
      CallRecord call;
      lock (calls)
      {
        if (!calls.TryGetValue(callInfo.CallID, out call))
        {
          call = new CallRecord();
          calls[callInfo.CallID] = call;
        }
        if (callInfo.State == CallState.Ended)
        {
          calls.Remove(callInfo.CallID);
        }
      }

      try
      {
        if (callInfo.State == CallState.Connected)
        {
          call.IsAnswered = true;
        }

        if (callInfo.Incoming && !call.ContactShown && isContactToBeShown(callInfo))
        {
          call.ContactShown = true;
          onShowContact(callInfo.OtherPartyNumber, GeneralConfiguration.CreateContactIfNotFound);
        }

        if (callInfo.State == CallState.Ended && GeneralConfiguration.StoreCallInformation)
        {
          onStoreCallInformation(new CallInformation { ContactNumber = callInfo.OtherPartyNumber, IsIncoming = callInfo.Incoming, IsAnswered = call.IsAnswered, StartTime = call.StartTime, EndTime = DateTime.Now });
        }
      }
      catch (Exception e)
      {
        LogHelper.Log(Environment.SpecialFolder.ApplicationData, logFileName, "Error handling call " + callInfo.CallID + ": " + ErrorHelper.GetErrorDescription(e));
      }
    }

    private static bool isContactToBeShown(CallStatus callInfo)
    {
      ContactDetailsOpenModes openMode = GeneralConfiguration.ContactDetailsOpenMode;
      if (!((openMode == ContactDetailsOpenModes.Ring && callInfo.State == CallState.Ringing) || (openMode == ContactDetailsOpenModes.Answer && callInfo.State == CallState.Connected)))
      {
        return false;
      }
      return !GeneralConfiguration.OnlyShowContactDetailsForLargeNumbers || callInfo.OtherPartyNumber.Length > GeneralConfiguration.MinCallerIdLengthForContactDetails;
    }
  }
}
