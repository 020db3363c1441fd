using System;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Text;

namespace CRMPluginUtils
{
  public static class LogHelper
  {
    private static object logLock = new object();

    /// <summary>
    /// Appends a time-stamped line to fileName in the given folder.
    /// </summary>
    public static void Log(Environment.SpecialFolder folder, string fileName, string message)
    {
      string directory = Environment.GetFolderPath(folder);
      lock (logLock)
      {
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, fileName), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
      }
    }
  }

  public static class OwnerFinder
  {
    /// <summary>
    /// The user name stands for the owner: the Windows SID is not available under Mono.
    /// </summary>
    public static string GetCurrentProcessOwnerId()
    {
      return Environment.UserName;
    }
  }

  public static class ErrorHelper
  {
    /// <summary>
    /// The exception's message followed by the messages of its inner exceptions.
    /// </summary>
    public static string GetErrorDescription(Exception exception)
    {
      StringBuilder description = new StringBuilder(exception.Message);
      for (Exception inner = exception.InnerException; inner != null; inner = inner.InnerException)
      {
        description.Append(" -> ").Append(inner.Message);
      }
      return description.ToString();
    }
  }

  public static class LocalizedResourceManager
  {
    /// <summary>
    /// Looks key up in the string table resourceSet (Resources/resourceSet.resx) for the current UI
    /// culture. The neutral table is English, and is used when no other culture has the key.
    /// </summary>
    public static string GetString(string resourceSet, string key)
    {
      return new ResourceManager("CRMPluginUtils.Resources." + resourceSet, typeof(LocalizedResourceManager).Assembly).GetString(key, CultureInfo.CurrentUICulture);
    }
  }

  [AttributeUsage(AttributeTargets.Class)]
  public class CRMPluginLoaderAttribute : Attribute
  {
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class CRMPluginInitializerAttribute : Attribute
  {
  }
}
