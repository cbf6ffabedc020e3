using System.Runtime.Versioning;
using MelsaRa.AppBuster.LibEngine.Security;
using Microsoft.Win32;

namespace MelsaRa.AppBuster.LibEngine.Tweaks;

public enum StartMenuAdsState
{
  NotBlocked,
  PartiallyBlocked,
  Blocked,
}

/// <summary>
/// Windows' suggestion and promoted-content settings of one user (suggested and silently
/// installed apps in Start, tips, recommendations): Block turns them all off, Restore back on.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StartMenuAdsBlocker : IDisposable
{
  private const string ContentDelivery = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";
  private const string ExplorerAdvanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

  /// <summary>
  /// The settings, each on (1) by default when it is not written.
  /// </summary>
  private static readonly (string Key, string Value)[] Settings =
  [
    (ContentDelivery, "SystemPaneSuggestionsEnabled"),
    (ContentDelivery, "SubscribedContent-338388Enabled"),
    (ContentDelivery, "SubscribedContent-338389Enabled"),
    (ContentDelivery, "SubscribedContent-353694Enabled"),
    (ContentDelivery, "SubscribedContent-353696Enabled"),
    (ContentDelivery, "SilentInstalledAppsEnabled"),
    (ContentDelivery, "PreInstalledAppsEnabled"),
    (ContentDelivery, "OemPreInstalledAppsEnabled"),
    (ExplorerAdvanced, "Start_IrisRecommendations"),
    (ExplorerAdvanced, "Start_AccountNotifications"),
  ];

  private readonly RegistryKey _UserRoot;
  private readonly bool _OwnsRoot;

  private StartMenuAdsBlocker(RegistryKey userRoot, bool ownsRoot, string userName, bool isDifferentFromProcessUser)
  {
    _UserRoot = userRoot;
    _OwnsRoot = ownsRoot;
    UserName = userName;
    IsDifferentFromProcessUser = isDifferentFromProcessUser;
  }

  /// <summary>
  /// The settings of the user who owns the desktop session, also when this process runs under
  /// another account (then through HKEY_USERS).
  /// </summary>
  public static StartMenuAdsBlocker ForSessionUser()
  {
    if (SessionUser.IsProcessUserDifferentFromSessionUser && SessionUser.SessionUserSid is { } sid
        && Registry.Users.OpenSubKey(sid, true) is { } sessionRoot)
      return new StartMenuAdsBlocker(sessionRoot, true, SessionUser.SessionUserName, true);
    return new StartMenuAdsBlocker(Registry.CurrentUser, false, SessionUser.ProcessUserName, false);
  }

  public bool IsDifferentFromProcessUser { get; }

  public string UserName { get; }

  public StartMenuAdsState GetState()
  {
    var off = Settings.Count(s => IsOff(s.Key, s.Value));
    return off == Settings.Length ? StartMenuAdsState.Blocked : off == 0 ? StartMenuAdsState.NotBlocked : StartMenuAdsState.PartiallyBlocked;
  }

  public void Block() => WriteAll(0);

  public void Restore() => WriteAll(1);

  private bool IsOff(string keyPath, string valueName)
  {
    using var key = _UserRoot.OpenSubKey(keyPath, false);
    return key?.GetValue(valueName) is int value && value == 0;
  }

  private void WriteAll(int value)
  {
    foreach (var (keyPath, valueName) in Settings)
    {
      using var key = _UserRoot.CreateSubKey(keyPath, true);
      key.SetValue(valueName, value, RegistryValueKind.DWord);
    }
  }

  public void Dispose()
  {
    if (_OwnsRoot)
      _UserRoot.Dispose();
  }
}
