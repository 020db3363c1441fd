using System;
using System.Drawing;
using System.Windows.Forms;

namespace CRMPluginUtils
{
  /// <summary>
  /// A panel of the CRM settings window. The window listens to OnControlChanged to learn that the
  /// user edited something, and calls Save or LoadConfiguration.
  /// </summary>
  public class PluginConfigurationPartControl : UserControl
  {
    private bool notificationsEnabled = true;

    public event EventHandler OnControlChanged;

    public virtual void LoadConfiguration()
    {
    }

    public virtual void Save()
    {
    }

    protected void disableNotifications()
    {
      notificationsEnabled = false;
    }

    protected void enableNotifications()
    {
      notificationsEnabled = true;
    }

    protected void notifyControlChanged()
    {
      if (notificationsEnabled && OnControlChanged != null)
      {
        OnControlChanged(this, EventArgs.Empty);
      }
    }
  }

  /// <summary>
  /// A plug-in's own settings panel, shown under the plug-in's name and icon.
  /// </summary>
  public abstract class PluginConfigurationControl : PluginConfigurationPartControl
  {
    public abstract Image GetPluginIcon();

    public abstract string GetPluginName();
  }
}
