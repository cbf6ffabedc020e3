using System.Globalization;
using MelsaRa.Shared.Lib.Base.Settings;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// The record that a shared platform installer leaves for a tool it installed: the key
/// HKLM\SOFTWARE\MelsaRa\SharedTools\&lt;tool id&gt; with the values Host, Language, ViewMode and
/// PromotionsAllowed. No record means the tool is not hosted: then every member leaves the user's
/// settings as they are and promotions are allowed.
/// </summary>
public class SharedToolHosting
{
  public const string RegistryRoot = @"SOFTWARE\MelsaRa\SharedTools";

  private readonly string _KeyPath;
  private readonly string? _Host;
  private readonly string? _Language;
  private readonly SettingsBase.AppViewModeEnum? _ViewMode;
  private readonly bool _PromotionsAllowed;

  private SharedToolHosting(string keyPath, string? host, string? language, SettingsBase.AppViewModeEnum? viewMode, bool promotionsAllowed)
  {
    _KeyPath = keyPath;
    _Host = host;
    _Language = language;
    _ViewMode = viewMode;
    _PromotionsAllowed = promotionsAllowed;
  }

  public static SharedToolHosting Read(string sharedToolId)
  {
    var keyPath = $@"{RegistryRoot}\{sharedToolId}";
    if (!OperatingSystem.IsWindows())
      return new SharedToolHosting(keyPath, null, null, null, true);
    try
    {
      using var key = Registry.LocalMachine.OpenSubKey(keyPath, false);
      if (key?.GetValue("Host") is not string { Length: > 0 } host)
        return new SharedToolHosting(keyPath, null, null, null, true);
      SettingsBase.AppViewModeEnum? viewMode =
        Enum.TryParse<SettingsBase.AppViewModeEnum>(key.GetValue("ViewMode") as string, true, out var mode) ? mode : null;
      return new SharedToolHosting(keyPath, host, key.GetValue("Language") as string, viewMode,
        Convert.ToInt32(key.GetValue("PromotionsAllowed") ?? 0, CultureInfo.InvariantCulture) != 0);
    }
    catch (Exception)
    {
      return new SharedToolHosting(keyPath, null, null, null, true);
    }
  }

  public bool IsHosted => _Host != null;

  /// <summary>
  /// Hosted tools show the host's own offers only, unless the host allows promotions.
  /// </summary>
  public bool PromotionsAllowed => !IsHosted || _PromotionsAllowed;

  public string SupportText => IsHosted ? $"{_Host} (HKLM\\{_KeyPath})" : "none";

  /// <summary>
  /// The culture to run in: the user's language, else the host's, else the system's UI culture.
  /// </summary>
  public string ResolveLanguageCulture(string? language)
  {
    if (!string.IsNullOrEmpty(language))
      return SettingsBase.ConvertLangCodeToCulture(language);
    if (IsHosted && !string.IsNullOrEmpty(_Language))
      return SettingsBase.ConvertLangCodeToCulture(_Language);
    return CultureInfo.CurrentUICulture.Name;
  }

  /// <summary>
  /// A host that sets a view mode keeps its tools in it; otherwise the user's mode.
  /// </summary>
  public SettingsBase.AppViewModeEnum ResolveViewMode(SettingsBase.AppViewModeEnum viewMode) =>
    IsHosted && _ViewMode is { } hostMode ? hostMode : viewMode;

  /// <summary>
  /// First run: the settings take the host's language and view mode.
  /// </summary>
  public void ApplyDefaults(BasicUserSettings settings)
  {
    if (!IsHosted)
      return;
    if (!string.IsNullOrEmpty(_Language))
      settings.Language = _Language;
    if (_ViewMode is { } viewMode)
      settings.AppViewMode = viewMode;
  }

  /// <summary>
  /// Settings that already exist become the user's own: a language that only the host gave is
  /// written into them, so that they no longer change with the host. True when a value changed and
  /// the settings need saving.
  /// </summary>
  public bool DetachFromHost(BasicUserSettings settings)
  {
    if (!IsHosted || !string.IsNullOrEmpty(settings.Language) || string.IsNullOrEmpty(_Language))
      return false;
    settings.Language = _Language;
    return true;
  }
}
