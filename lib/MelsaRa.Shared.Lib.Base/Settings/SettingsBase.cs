using System.Globalization;

namespace MelsaRa.Shared.Lib.Base.Settings;

public abstract class SettingsBase
{
  public enum AppViewModeEnum
  {
    FollowSystem,
    Light,
    Dark,
    HighContrastWhite,
    HighContrastBlack,
    FollowSystemInverted,
  }

  /// <summary>
  /// The specific culture of a language code, e.g. "de" gives "de-DE"; an unknown code is
  /// returned as it is.
  /// </summary>
  public static string ConvertLangCodeToCulture(string langCode)
  {
    try
    {
      return CultureInfo.CreateSpecificCulture(langCode).Name;
    }
    catch (CultureNotFoundException)
    {
      return langCode;
    }
  }
}
