// Stand-in for the phone client, the program that loads the CRM plug-ins and holds the CRM
// settings window; the real client can't be had here. It writes the install key that its
// installer would write, loads the plug-ins in its folder the way their attributes say, and plays
// one phone line driven by typed commands.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using Microsoft.Win32;

using CRMPluginUtils;
using MyPhonePlugins;
using ZalmeZo;

namespace PhoneClient
{
  /// <summary>
  /// The phone line that the plug-ins see. It holds one call at a time.
  /// </summary>
  public class Phone : IMyPhoneCallHandler
  {
    private CallStatus currentCall;
    private int callCount;

    public event CallInfoHandler OnCallStatusChanged;
    public event MyPhoneStatusHandler OnMyPhoneStatusChanged;

    public CallStatus MakeCall(string destination)
    {
      Console.WriteLine("Dialing " + destination);
      return StartCall(CallState.Dialing, false, destination);
    }

    public CallStatus StartCall(CallState state, bool incoming, string number)
    {
      currentCall = new CallStatus { CallID = (++callCount).ToString(), Incoming = incoming, OtherPartyNumber = number };
      Report(state);
      return currentCall;
    }

    public void Report(CallState state)
    {
      if (currentCall == null)
      {
        Console.WriteLine("There is no call.");
        return;
      }
      CallStatus call = currentCall;
      call.State = state;
      if (state == CallState.Ended)
      {
        currentCall = null;
      }
      Console.WriteLine("Call " + call.CallID + (call.Incoming ? " from " : " to ") + call.OtherPartyNumber + ": " + state);
      if (OnCallStatusChanged != null)
      {
        OnCallStatusChanged(this, call);
      }
    }

    public void ReportPhoneStatus(MyPhoneStatus status)
    {
      if (OnMyPhoneStatusChanged != null)
      {
        OnMyPhoneStatusChanged(this, status);
      }
    }
  }

  /// <summary>
  /// The CRM settings window: the general panel and each plug-in's panel in a scrollable panel,
  /// and a Save button that the panels' change notifications enable.
  /// </summary>
  public class SettingsWindow : Form
  {
    private ScrollablePanelControl scrollablePanel = new ScrollablePanelControl();
    private Button saveButton = new Button { Text = "Save", Enabled = false };
    private List<PluginConfigurationPartControl> panels = new List<PluginConfigurationPartControl>();
    private int contentHeight;

    public SettingsWindow(List<Type> pluginPanelTypes)
    {
      Text = "CRM settings";
      ClientSize = new Size(scrollablePanel.Width, scrollablePanel.Height + 35);
      addPanel(new GeneralConfigurationControl());
      foreach (Type type in pluginPanelTypes)
      {
        PluginConfigurationControl panel = (PluginConfigurationControl)Activator.CreateInstance(type);
        scrollablePanel.EditablePanel.Controls.Add(new PictureBox { Image = panel.GetPluginIcon(), Location = new Point(3, contentHeight + 4), Size = new Size(16, 16) });
        scrollablePanel.EditablePanel.Controls.Add(new Label { Text = panel.GetPluginName(), Location = new Point(23, contentHeight + 4), AutoSize = true, ForeColor = Color.White });
        contentHeight += 24;
        addPanel(panel);
      }

      scrollablePanel.EditablePanel.Height = contentHeight;
      if (contentHeight > scrollablePanel.Height)
      {
        scrollablePanel.ShowScrollbar();
      }
      else
      {
        scrollablePanel.HideScrollbar();
      }

      saveButton.Location = new Point(ClientSize.Width - saveButton.Width - 5, scrollablePanel.Height + 5);
      saveButton.Click += saveButton_Click;
      Controls.Add(scrollablePanel);
      Controls.Add(saveButton);
    }

    private void addPanel(PluginConfigurationPartControl panel)
    {
      panel.Location = new Point(0, contentHeight);
      panel.Width = scrollablePanel.EditablePanel.Width;
      panel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      panel.OnControlChanged += (sender, e) => saveButton.Enabled = true;
      scrollablePanel.EditablePanel.Controls.Add(panel);
      panels.Add(panel);
      contentHeight += panel.Height;
    }

    private void saveButton_Click(object sender, EventArgs e)
    {
      foreach (PluginConfigurationPartControl panel in panels)
      {
        panel.Save();
      }
      saveButton.Enabled = false;
    }
  }

  public static class Program
  {
    private const string Commands = "Commands: ring <number>, answer, hangup, settings, quit";

    [STAThread]
    public static void Main()
    {
      string folder = AppDomain.CurrentDomain.BaseDirectory;
      RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"SOFTWARE\BRIVOLIA\BRIVOLIAPhone for Windows").SetValue("Path", folder);

      Phone phone = new Phone();
      List<Type> pluginPanelTypes = loadPlugins(folder, phone);
      phone.ReportPhoneStatus(MyPhoneStatus.LoggedIn);

      Console.WriteLine(Commands);
      string line;
      while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
      {
        string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        string command = words.Length > 0 ? words[0] : "";
        if (command == "ring" && words.Length == 2)
        {
          phone.StartCall(CallState.Ringing, true, words[1]);
        }
        else if (command == "answer")
        {
          phone.Report(CallState.Connected);
        }
        else if (command == "hangup")
        {
          phone.Report(CallState.Ended);
        }
        else if (command == "settings")
        {
          using (SettingsWindow settingsWindow = new SettingsWindow(pluginPanelTypes))
          {
            settingsWindow.ShowDialog();
          }
        }
        else
        {
          Console.WriteLine(Commands);
        }
      }
    }

    /// <summary>
    /// Calls the [CRMPluginInitializer] method of every [CRMPluginLoader] class in the folder's
    /// assemblies, and returns the settings panels of the plug-ins that loaded.
    /// </summary>
    private static List<Type> loadPlugins(string folder, IMyPhoneCallHandler phone)
    {
      List<Type> pluginPanelTypes = new List<Type>();
      foreach (string file in Directory.GetFiles(folder, "*.dll"))
      {
        Type[] types;
        try
        {
          types = Assembly.LoadFrom(file).GetTypes();
        }
        catch (Exception)
        {
          continue;
        }

        foreach (Type type in types)
        {
          if (!type.IsDefined(typeof(CRMPluginLoaderAttribute), false))
          {
            continue;
          }
          foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
          {
            if (!method.IsDefined(typeof(CRMPluginInitializerAttribute), false))
            {
              continue;
            }
            try
            {
              method.Invoke(null, new object[] { phone });
              Console.WriteLine("Loaded plug-in " + type.FullName);
              pluginPanelTypes.AddRange(Array.FindAll(types, t => t.IsSubclassOf(typeof(PluginConfigurationControl)) && !t.IsAbstract));
            }
            catch (TargetInvocationException e)
            {
              Console.WriteLine("Plug-in " + type.FullName + " failed to load: " + e.InnerException.Message);
            }
          }
        }
      }
      return pluginPanelTypes;
    }
  }
}
