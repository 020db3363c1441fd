using System;
using System.Runtime.Serialization;

namespace CRMPluginUtils
{
  /// <summary>
  /// What a dial request carries: the number to call.
  /// </summary>
  [DataContract]
  public class ContactInfo
  {
    [DataMember]
    public string ContactNumber { get; set; }
  }

  /// <summary>
  /// The record of one finished call, as it is journaled.
  /// </summary>
  [DataContract]
  public class CallInformation
  {
    [DataMember]
    public string ContactNumber { get; set; }

    [DataMember]
    public bool IsIncoming { get; set; }

    [DataMember]
    public bool IsAnswered { get; set; }

    [DataMember]
    public DateTime StartTime { get; set; }

    [DataMember]
    public DateTime EndTime { get; set; }
  }
}
