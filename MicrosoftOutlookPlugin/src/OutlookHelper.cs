/*
 * Keeps a per-process copy of the Outlook add-in's contact folders and builds the client side of
 * the named-pipe link to that add-in. RefreshContactFolderList fetches the folders through a
 * channel from GetServiceProvider and copies them into a static list. GetEnabledContactFolderList
 * then filters that list using the folder settings in the shared ini file. A refresh has to run
 * before either list getter can return folders, because the static list is null until then.
 */
using MicrosoftOutlookServiceProvider;
using System;
using System.Collections.Generic;
using System.ServiceModel;

using CRMPluginUtils;

namespace MicrosoftOutlookPlugin
{
  public class OutlookHelper
  {
    private static CRMPluginUtils.ConfigurationManager configurationManager = new ConfigurationManager("3CXCRMUser.ini");
    private static List<ContactFolder> contactFolderList = null;
    private static ChannelFactory<IOutlookServiceProvider> channelFactory = null;

    private static void cloneContactFolderList(List<ContactFolder> remoteContactFolderList)
    {
      // The field is replaced before copying begins, so a failure part-way through leaves it
      // holding only the folders copied so far.
      contactFolderList = new List<ContactFolder>();

      foreach (ContactFolder contactFolder in remoteContactFolderList)
      {
        // Copies the path and both ids into new objects instead of keeping the service's
        // instances.
        contactFolderList.Add(new ContactFolder(contactFolder.Path, contactFolder.EntryId, contactFolder.StoreId));
      }
    }

    private static ContactFolder getContactFolder(string path)
    {
      if (contactFolderList != null)
      {
        foreach (ContactFolder contactFolder in contactFolderList)
        {
          // This is an exact, case-sensitive match, and the first folder with that path wins; null
          // comes back when nothing matches or no refresh has run.
          if (contactFolder.Path == path)
          {
            return contactFolder;
          }
        }
      }
      return null;
    }

    private OutlookHelper()
    {
      
    }

    public static IOutlookServiceProvider GetServiceProvider()
    {
      if (channelFactory == null)
      {
        NetNamedPipeBinding outlookServiceProviderBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
        // Mono's named-pipe transport serves only streamed request channels.
        outlookServiceProviderBinding.TransferMode = TransferMode.Streamed;

        // The pipe name ends with the current process owner's id, so the add-in's host must
        // publish the same suffixed name for this client to reach it.
        string outlookServiceProviderConnectionString = "net.pipe://localhost/OutlookServiceProvider_" + OwnerFinder.GetCurrentProcessOwnerId();

        EndpointAddress outlookServiceProviderEndpointAddress = new EndpointAddress(outlookServiceProviderConnectionString);

        LogHelper.Log(Environment.SpecialFolder.ApplicationData, "MicrosoftOutlookPlugin.log", "Creating client channel factory to connect to Outlook add-in to pop-up contact records using address: " + outlookServiceProviderConnectionString);

        channelFactory = new ChannelFactory<IOutlookServiceProvider>(outlookServiceProviderBinding, outlookServiceProviderEndpointAddress);
      }

      // The factory is built once, but each call opens a new channel; callers cast it to
      // IClientChannel and close it when they are done.
      return channelFactory.CreateChannel();
    }

    public static void RefreshContactFolderList(IOutlookServiceProvider serviceProvider)
    {
      cloneContactFolderList(serviceProvider.GetContactFolderList());
    }

    public static List<ContactFolder> GetContactFolderList()
    {
      // Hands out the static list itself, which is null before the first refresh.
      return contactFolderList;
    }

    public static List<ContactFolder> GetEnabledContactFolderList()
    {
      List<ContactFolder> result = new List<ContactFolder>();

      // A missing key defaults to "True", so every folder counts as enabled until settings switch
      // to an explicit list. The comparison is case-sensitive.
      if (configurationManager.GetValue("Microsoft Outlook Plugin", "IsEveryContactFolderEnabled", "True") == "True")
      {
        foreach (ContactFolder contactFolder in contactFolderList)
        {
          result.Add(contactFolder);
        }
      }
      else
      {
        // Example: a count of 2 reads EnabledContactFolder_0 and EnabledContactFolder_1, so the
        // result keeps the saved order. A saved path that is no longer among the refreshed folders
        // is skipped, and a non-numeric count makes Convert.ToInt32 throw.
        int enabledContactFolderCount = Convert.ToInt32(configurationManager.GetValue("Microsoft Outlook Plugin", "EnabledContactFolderCount", "0"));

        for (int i = 0; i < enabledContactFolderCount; i++)
        {
          ContactFolder contactFolder = getContactFolder(configurationManager.GetValue("Microsoft Outlook Plugin", "EnabledContactFolder_" + i.ToString(), ""));

          if (contactFolder != null)
          {
            result.Add(contactFolder);
          }
        }
      }
      return result;
    }
  }
}
