// Stand-in for the phone client's plug-in API (MyPhonePlugins). The phone client is a host that
// can't be had here; this holds only the members that the plug-ins and their base class use.
namespace MyPhonePlugins
{
  public enum CallState
  {
    Ringing,
    Dialing,
    Connected,
    Ended
  }

  public enum MyPhoneStatus
  {
    NoConnection,
    LoggedIn
  }

  /// <summary>
  /// One call's state as the phone client reports it.
  /// </summary>
  public class CallStatus
  {
    public string CallID { get; set; }
    public CallState State { get; set; }
    public bool Incoming { get; set; }
    public string OtherPartyNumber { get; set; }
  }

  public delegate void CallInfoHandler(object sender, CallStatus callInfo);

  public delegate void MyPhoneStatusHandler(object sender, MyPhoneStatus status);

  /// <summary>
  /// What the phone client hands to a plug-in's initializer.
  /// </summary>
  public interface IMyPhoneCallHandler
  {
    event CallInfoHandler OnCallStatusChanged;
    event MyPhoneStatusHandler OnMyPhoneStatusChanged;

    CallStatus MakeCall(string destination);
  }
}
