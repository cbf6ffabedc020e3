namespace MelsaRa.AppBuster.LibEngine.App;

/// <summary>
/// The app is not installed for the scope the removal asked for.
/// </summary>
public class ScopeNotApplicableException(string message) : Exception(message);

/// <summary>
/// A desktop program's uninstaller did not finish its work.
/// </summary>
public class UninstallerFailedException : Exception
{
  public UninstallerFailedException(string message, int? exitCode = null, bool cancelled = false, bool stillRunning = false, Exception? inner = null)
    : base(message, inner)
  {
    ExitCode = exitCode;
    Cancelled = cancelled;
    StillRunning = stillRunning;
  }

  /// <summary>
  /// The uninstaller's exit code; null when it did not start or did not end.
  /// </summary>
  public int? ExitCode { get; }

  /// <summary>
  /// The user cancelled the uninstaller.
  /// </summary>
  public bool Cancelled { get; }

  /// <summary>
  /// The uninstaller was still running when the wait ended.
  /// </summary>
  public bool StillRunning { get; }
}

/// <summary>
/// Windows' deployment refused to remove a package; HResult carries its error.
/// </summary>
public class PackageRemovalFailedException : Exception
{
  public PackageRemovalFailedException(string message, int hresult) : base(message) => HResult = hresult;
}

/// <summary>
/// The package is installed for another user only, whom UserName names.
/// </summary>
public class InstalledForAnotherUserException(string message, string? userName) : Exception(message)
{
  public string? UserName { get; } = userName;
}

/// <summary>
/// Registering a package failed; HResult carries the deployment error.
/// </summary>
public class PackageInstallFailedException : Exception
{
  public PackageInstallFailedException(string message, int hresult, bool packageFilesMissing) : base(message)
  {
    HResult = hresult;
    PackageFilesMissing = packageFilesMissing;
  }

  /// <summary>
  /// The package's files are no longer on the machine, so it cannot be registered.
  /// </summary>
  public bool PackageFilesMissing { get; }
}
