namespace MelsaRa.Shared.Lib.Base.Security;

public static class UserRole
{
  /// <summary>
  /// True when the process runs elevated (Windows) or as root.
  /// </summary>
  public static bool IsAdministrator => Environment.IsPrivilegedProcess;
}
