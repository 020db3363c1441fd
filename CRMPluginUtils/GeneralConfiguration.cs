/*
 * Holds the settings that every CRM plug-in shares, each as a static property that reads or writes
 * the General section of the user ini on every access, so a value saved by one process is seen by
 * the next read in another. A missing key yields the getter's default. Values are written with
 * ToString and read back by parsing: an exact match with "True" for flags, Enum.Parse for the open
 * mode and Convert.ToInt32 for numbers, so text written any other way must follow those forms.
 */
using System;

namespace CRMPluginUtils
{
  /// <summary>
  /// Off shows no contact at all, because isContactToBeShown accepts only Ring with a Ringing
  /// status or Answer with a Connected status.
  /// </summary>
  public enum ContactDetailsOpenModes
  {
    Off,
    Ring,
    Answer
  }

  /// <summary>
  /// The settings shared by every CRM plug-in, kept in the user ini file that the plug-ins and
  /// their settings panels use.
  /// </summary>
  public static class GeneralConfiguration
  {
    /// <summary>
    /// One instance serves every property; ConfigurationManager rereads the file on each call, so
    /// this class keeps no state of its own.
    /// </summary>
    private static ConfigurationManager configurationManager = new ConfigurationManager("3CXCRMUser.ini");

    private static string getValue(string key, string defaultValue)
    {
      return configurationManager.GetValue("General", key, defaultValue);
    }

    private static void setValue(string key, object value)
    {
      // ToString gives "True" or "False" for a bool and the member name for an enum, the same
      // forms the getters compare with or parse.
      configurationManager.SetValue("General", key, value.ToString());
    }

    public static ContactDetailsOpenModes ContactDetailsOpenMode
    {
      // Enum.Parse matches names case-sensitively here and throws ArgumentException on text such
      // as "ring"; during a call event, onCallStatusChanged catches that and logs it.
      get { return (ContactDetailsOpenModes)Enum.Parse(typeof(ContactDetailsOpenModes), getValue("ContactDetailsOpenMode", "Ring")); }
      set { setValue("ContactDetailsOpenMode", value); }
    }

    public static bool OnlyShowContactDetailsForLargeNumbers
    {
      // Only the exact text "True" reads as on; "true" or "1" reads as off.
      get { return getValue("OnlyShowContactDetailsForLargeNumbers", "False") == "True"; }
      set { setValue("OnlyShowContactDetailsForLargeNumbers", value); }
    }

    public static int MinCallerIdLengthForContactDetails
    {
      // With the default 4 and the length rule on, isContactToBeShown needs more than 4
      // characters: "1005" shows nothing, while "10006" is shown. Text that is not a number throws
      // FormatException.
      get { return Convert.ToInt32(getValue("MinCallerIdLengthForContactDetails", "4")); }
      set { setValue("MinCallerIdLengthForContactDetails", value); }
    }

    public static bool StoreCallInformation
    {
      get { return getValue("StoreCallInformation", "True") == "True"; }
      set { setValue("StoreCallInformation", value); }
    }

    public static bool CreateContactIfNotFound
    {
      get { return getValue("CreateContactIfNotFound", "False") == "True"; }
      set { setValue("CreateContactIfNotFound", value); }
    }

    public static int MaxCompareLength
    {
      get { return Convert.ToInt32(getValue("MaxCompareLength", "9")); }
      set { setValue("MaxCompareLength", value); }
    }

    public static bool IsDebugEnabled
    {
      // There is no setter, so this value comes only from what the ini already holds.
      get { return getValue("IsDebugEnabled", "False") == "True"; }
    }
  }
}
