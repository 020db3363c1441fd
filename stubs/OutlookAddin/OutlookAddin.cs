// Stand-in for the Outlook add-in that runs inside Outlook, which can't be had here. It serves
// IOutlookServiceProvider on the add-in's pipe, prints every request it gets, offers the contact
// folders named on its command line, and sends the dial requests typed at its prompt.
using System;
using System.Collections.Generic;
using System.ServiceModel;

using CRMPluginUtils;
using MicrosoftOutlookServiceProvider;

namespace OutlookAddin
{
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
  public class OutlookAddin : IOutlookServiceProvider
  {
    private List<ContactFolder> contactFolderList = new List<ContactFolder>();

    public OutlookAddin(string[] contactFolderPaths)
    {
      for (int i = 0; i < contactFolderPaths.Length; i++)
      {
        contactFolderList.Add(new ContactFolder(contactFolderPaths[i], "EntryId" + i, "StoreId"));
      }
    }

    public void ShowContactRecord(string contactNumber, bool createIfNotFound)
    {
      Console.WriteLine("ShowContactRecord: contactNumber=" + contactNumber + ", createIfNotFound=" + createIfNotFound);
    }

    public void StoreCallInformation(CallInformation callInformation)
    {
      Console.WriteLine("StoreCallInformation: ContactNumber=" + callInformation.ContactNumber + ", IsIncoming=" + callInformation.IsIncoming + ", IsAnswered=" + callInformation.IsAnswered + ", StartTime=" + callInformation.StartTime + ", EndTime=" + callInformation.EndTime);
    }

    public List<ContactFolder> GetContactFolderList()
    {
      Console.WriteLine("GetContactFolderList: " + contactFolderList.Count + " folders");
      return contactFolderList;
    }

    public static void Main(string[] args)
    {
      ConfigurationManager configurationManager = new ConfigurationManager("3CXCRMUser.ini");
      NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { TransferMode = TransferMode.Streamed };
      ServiceHost serviceHost = new ServiceHost(new OutlookAddin(args));
      serviceHost.AddServiceEndpoint(typeof(IOutlookServiceProvider), binding, "net.pipe://localhost/OutlookServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId());
      serviceHost.Open();
      configurationManager.SetValue("Microsoft Outlook Add-in", "IsRunning", "True");

      ChannelFactory<IOutboundCallRequestServiceProvider> pluginFactory = new ChannelFactory<IOutboundCallRequestServiceProvider>(binding, "net.pipe://localhost/OutboundCallRequestServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId());
      Console.WriteLine("Outlook add-in stand-in. Commands: dial <number>, quit");
      string line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
      {
        string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 2 || words[0] != "dial")
        {
          Console.WriteLine("Commands: dial <number>, quit");
        }
        else if (configurationManager.GetValue("Microsoft Outlook Plugin", "IsRunning", "False") != "True")
        {
          // Under Mono a pipe call that nobody serves never returns, so the plug-in's flag is asked first.
          Console.WriteLine("The phone client's Outlook plug-in is not running.");
        }
        else
        {
          pluginFactory.CreateChannel().MakeCall(new ContactInfo { ContactNumber = words[1] });
        }
      }

      configurationManager.SetValue("Microsoft Outlook Add-in", "IsRunning", "False");
    }
  }
}
