using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

using CRMPluginUtils;

namespace MicrosoftOutlookServiceProvider
{
  /// <summary>
  /// Served by the Outlook add-in on net.pipe://localhost/OutlookServiceProvider_(owner id).
  /// </summary>
  [ServiceContract]
  public interface IOutlookServiceProvider
  {
    [OperationContract]
    void ShowContactRecord(string contactNumber, bool createIfNotFound);

    [OperationContract]
    void StoreCallInformation(CallInformation callInformation);

    [OperationContract]
    List<ContactFolder> GetContactFolderList();
  }

  [DataContract]
  public class ContactFolder
  {
    public ContactFolder(string path, string entryId, string storeId)
    {
      Path = path;
      EntryId = entryId;
      StoreId = storeId;
    }

    [DataMember]
    public string Path { get; set; }

    [DataMember]
    public string EntryId { get; set; }

    [DataMember]
    public string StoreId { get; set; }
  }

  /// <summary>
  /// Served by the plug-in on net.pipe://localhost/OutboundCallRequestServiceProvider_(owner id):
  /// the add-in asks the phone client to call a contact.
  /// </summary>
  [ServiceContract]
  public interface IOutboundCallRequestServiceProvider
  {
    [OperationContract]
    void MakeCall(ContactInfo contactInfo);
  }

  public class OutboundCallRequestServiceProvider : IOutboundCallRequestServiceProvider
  {
    public void MakeCall(ContactInfo contactInfo)
    {
      OutboundCallRequestManager.RequestCall(contactInfo);
    }
  }

  /// <summary>
  /// Hands the dial requests that arrive on the pipe to whoever listens in this process.
  /// </summary>
  public static class OutboundCallRequestManager
  {
    public delegate void OutboundCallRequestHandler(ContactInfo contactInfo);

    public static event OutboundCallRequestHandler OnOutboundCallRequest;

    public static void RequestCall(ContactInfo contactInfo)
    {
      if (OnOutboundCallRequest != null)
      {
        OnOutboundCallRequest(contactInfo);
      }
    }
  }
}
