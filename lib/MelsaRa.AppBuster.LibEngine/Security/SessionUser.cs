using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MelsaRa.AppBuster.LibEngine.Security;

/// <summary>
/// The user who owns the desktop session, which is not the process's user when the program runs
/// elevated under another (administrator) account.
/// </summary>
public static class SessionUser
{
  /// <summary>
  /// Read once, on first use, and kept for the life of the process; a later change of the console
  /// user is not seen.
  /// </summary>
  private static readonly Lazy<(string Name, string? Sid)> Session = new(ReadSessionUser);

  public static string ProcessUserName =>
    OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent().Name : Environment.UserName;

  public static string SessionUserName => Session.Value.Name;

  /// <summary>
  /// The session user's SID (null when unknown); HKEY_USERS holds that user's settings under it.
  /// </summary>
  public static string? SessionUserSid => Session.Value.Sid;

  public static bool IsProcessUserDifferentFromSessionUser =>
    !string.Equals(ProcessUserName, SessionUserName, StringComparison.OrdinalIgnoreCase);

  private static (string, string?) ReadSessionUser()
  {
    if (!OperatingSystem.IsWindows())
      return (Environment.UserName, null);
    try
    {
      // This is the physical console's session, not a remote desktop one. With no session
      // attached, the query below fails and the process user is used.
      var session = WTSGetActiveConsoleSessionId();
      var user = QuerySessionText(session, WTS_INFO_CLASS.WTSUserName);
      if (string.IsNullOrEmpty(user))
        return (ProcessUserName, WindowsIdentity.GetCurrent().User?.Value);
      var domain = QuerySessionText(session, WTS_INFO_CLASS.WTSDomainName);
      var name = string.IsNullOrEmpty(domain) ? user : $@"{domain}\{user}";
      // Translate throws for a name it cannot resolve, and the catch then falls back to the
      // process user.
      var sid = ((SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier))).Value;
      return (name, sid);
    }
    catch (Exception)
    {
      return (ProcessUserName, WindowsIdentity.GetCurrent().User?.Value);
    }
  }

  /// <summary>
  /// These values must match the Windows WTS_INFO_CLASS enumeration.
  /// </summary>
  private enum WTS_INFO_CLASS { WTSUserName = 5, WTSDomainName = 7 }

  [DllImport("kernel32.dll")]
  private static extern uint WTSGetActiveConsoleSessionId();

  [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  private static extern bool WTSQuerySessionInformation(IntPtr server, uint sessionId, WTS_INFO_CLASS infoClass, out IntPtr buffer, out uint bytes);

  [DllImport("wtsapi32.dll")]
  private static extern void WTSFreeMemory(IntPtr memory);

  private static string? QuerySessionText(uint session, WTS_INFO_CLASS infoClass)
  {
    if (!WTSQuerySessionInformation(IntPtr.Zero, session, infoClass, out var buffer, out _))
      return null;
    // The buffer belongs to the WTS API and goes back through WTSFreeMemory even if reading it
    // fails.
    try { return Marshal.PtrToStringUni(buffer); }
    finally { WTSFreeMemory(buffer); }
  }
}

public interface ISecurityScoreProvider;

public class BasicSecurityScoreProvider : ISecurityScoreProvider;
