using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml;
using System.Xml.Serialization;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.Shared.Lib.Base.Settings;

/// <summary>
/// The settings every tool has, stored as XML with the root "Settings"; a program's own settings
/// class derives from it and adds its values to the same file.
/// </summary>
[XmlRoot("Settings")]
public class BasicUserSettings : SettingsBase
{
  private string? _ConfigFilename;

  public string Language { get; set; } = string.Empty;
  public AppViewModeEnum AppViewMode { get; set; } = AppViewModeEnum.FollowSystem;
  public bool LogEnabled { get; set; } = false;
  public LogLevel LogLevel { get; set; } = LogLevel.Info;
  public string WindowPosition { get; set; } = string.Empty;

  /// <summary>
  /// Reads this class's own values from the program's settings file; the other elements of the
  /// file are passed over. False when the file is missing or unreadable: the values stay as they
  /// were.
  /// </summary>
  public bool Init(string configFilename)
  {
    _ConfigFilename = configFilename;
    try
    {
      using var reader = XmlReader.Create(configFilename, new XmlReaderSettings { XmlResolver = null });
      if (new XmlSerializer(typeof(BasicUserSettings)).Deserialize(reader) is not BasicUserSettings read)
        return false;
      Language = read.Language;
      AppViewMode = read.AppViewMode;
      LogEnabled = read.LogEnabled;
      LogLevel = read.LogLevel;
      WindowPosition = read.WindowPosition;
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// The file given to Init; a program's settings class names its own.
  /// </summary>
  public virtual string GetConfigFilename() => _ConfigFilename ?? string.Empty;

  /// <summary>
  /// Grants Authenticated Users modify rights on the settings file, so that the settings an
  /// elevated run wrote stay writable for the user's normal runs (Windows only).
  /// </summary>
  public void AllowAuthenticatedUserAccess()
  {
    if (OperatingSystem.IsWindows() && GetConfigFilename() is { Length: > 0 } file && File.Exists(file))
      GrantModify(new FileInfo(file));
  }

  [SupportedOSPlatform("windows")]
  private static void GrantModify(FileInfo file)
  {
    var security = file.GetAccessControl();
    security.AddAccessRule(new FileSystemAccessRule(
      new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
      FileSystemRights.Modify, AccessControlType.Allow));
    file.SetAccessControl(security);
  }
}

public interface IUpdateSettings
{
  DateTime? LastUpdateCheckUtc { get; set; }
  string? UpdateAvailableVersion { get; set; }
  bool UpdateCheckEnabled { get; set; }
}

public interface ILogSettings
{
  bool HasDiagnosticLog { get; }
  bool DiagnosticLogEnabled { get; set; }
  string? DiagnosticLogLocation { get; }
  bool LogEnabled { get; set; }
}

public static class SettingsEx
{
  /// <summary>
  /// An independent deep copy, made through the settings' XML form.
  /// </summary>
  public static T Clone<T>(this T settings) where T : class
  {
    var serializer = new XmlSerializer(settings.GetType());
    using var stream = new MemoryStream();
    serializer.Serialize(stream, settings);
    stream.Position = 0;
    return (T)serializer.Deserialize(stream)!;
  }

  /// <summary>
  /// True when both settings have the same type and the same values.
  /// </summary>
  public static bool IsIdentical<T>(this T settings, T other) where T : class
  {
    if (ReferenceEquals(settings, other))
      return true;
    if (other is null || settings.GetType() != other.GetType())
      return false;
    return ToXml(settings) == ToXml(other);
  }

  private static string ToXml(object settings)
  {
    using var writer = new StringWriter();
    new XmlSerializer(settings.GetType()).Serialize(writer, settings);
    return writer.ToString();
  }
}
