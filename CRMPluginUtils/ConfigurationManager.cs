using System;
using System.Collections.Generic;
using System.IO;

namespace CRMPluginUtils
{
  /// <summary>
  /// Reads and writes one ini file in the user's ApplicationData folder. Other processes share the
  /// file, so every call reads or writes the file itself and nothing is cached.
  /// </summary>
  public class ConfigurationManager
  {
    private static object fileLock = new object();
    private string filePath;

    public ConfigurationManager(string fileName)
    {
      filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), fileName);
    }

    public string GetValue(string section, string key, string defaultValue)
    {
      lock (fileLock)
      {
        List<string> lines = readLines();
        int index = findKey(lines, section, key);
        return (index < 0) ? defaultValue : lines[index].Substring(key.Length + 1);
      }
    }

    public void SetValue(string section, string key, string value)
    {
      lock (fileLock)
      {
        List<string> lines = readLines();
        int index = findKey(lines, section, key);
        if (index >= 0)
        {
          lines[index] = key + "=" + value;
        }
        else
        {
          int sectionIndex = lines.IndexOf("[" + section + "]");
          if (sectionIndex < 0)
          {
            lines.Add("[" + section + "]");
            sectionIndex = lines.Count - 1;
          }
          lines.Insert(sectionIndex + 1, key + "=" + value);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.WriteAllLines(filePath, lines);
      }
    }

    private List<string> readLines()
    {
      return File.Exists(filePath) ? new List<string>(File.ReadAllLines(filePath)) : new List<string>();
    }

    /// <summary>
    /// Returns the index of the line that holds key inside section, or -1.
    /// </summary>
    private static int findKey(List<string> lines, string section, string key)
    {
      bool inSection = false;
      for (int i = 0; i < lines.Count; i++)
      {
        if (lines[i].StartsWith("["))
        {
          inSection = (lines[i] == "[" + section + "]");
        }
        else if (inSection && lines[i].StartsWith(key + "="))
        {
          return i;
        }
      }
      return -1;
    }
  }
}
