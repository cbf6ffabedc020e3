/*
 * Tests removal of desktop entries built from uninstall-key properties. A leftover entry deletes
 * its install folder unless that folder is protected, and a present entry runs its uninstall
 * string, whose exit code decides between failure and restart. The elevation client must report a
 * broker that ends early as a failed response, and it sends commands as JSON lines over the pipe.
 * Each test owns a temporary root, deleted on dispose, where shell scripts act as uninstallers and
 * brokers.
 */
using MelsaRa.AppBuster.LibEngine.App;
using MelsaRa.AppBuster.LibEngine.Elevation;
using MelsaRa.AppBuster.LibEngine.MSI;
using MelsaRa.AppBuster.LibEngine.Support.FileOps;

namespace AppBuster.Tests;

// Shares the collection of the tests that change PATH: its broker finds python3 there.
[Collection("ProcessEnvironment")]
public sealed class AppRemovalTests : IDisposable
{
  private readonly string _Root = Directory.CreateTempSubdirectory("ab-remove-").FullName;

  public void Dispose() => Directory.Delete(_Root, true);

  private string Script(string name, string body)
  {
    var path = Path.Combine(_Root, name);
    File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
    // Mode 0b111_101_101 is rwxr-xr-x, so the shell can run the script through its shebang line.
    File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    return path;
  }

  private static AppPackage Desktop(string? installLocation, string? uninstallString, bool present = true) =>
    AppPackage.FromDesktopProduct(new ProductBuilder.ProductProperties
    {
      SourceKeyPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Uninstall\Tool",
      DisplayName = "Tool",
      InstallLocation = installLocation,
      UninstallString = uninstallString,
    }, present);

  [Fact]
  public void Leftover_FolderTreeIsDeleted()
  {
    var folder = Directory.CreateDirectory(Path.Combine(_Root, "Tool", "bin")).Parent!.FullName;
    File.WriteAllText(Path.Combine(folder, "bin", "tool.dll"), "x");
    // With present false the entry is orphaned; the test expects the whole tree, nested bin folder
    // included, to be gone and the last progress report to reach 100.
    var leftover = Desktop(folder, "gone.exe", present: false);
    var progress = new List<AppActionProgress>();

    leftover.Uninstall(AppPackage.RemovalType.AllUsers, null, new SyncProgress<AppActionProgress>(progress.Add));

    Assert.Equal(ComponentType.OrphanedDesktopApp, leftover.ComponentType);
    Assert.False(Directory.Exists(folder));
    Assert.Equal(100, progress[^1].Percent);
  }

  [Theory]
  [InlineData("/")]
  [InlineData("~")]
  public void Leftover_InAProtectedFolder_IsRefused(string path)
  {
    // Both the file-system root and the user profile must be refused with an exception that names
    // the path.
    var target = path == "~" ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : path;

    var ex = Assert.Throws<UnsafeDeletionPathException>(() => Desktop(target, "gone.exe", present: false).Uninstall(AppPackage.RemovalType.AllUsers));
    Assert.Equal(target, ex.Path);
  }

  [Fact]
  public void DesktopUninstaller_ThatSucceeds_RemovesWithoutRestart()
  {
    var marker = Path.Combine(_Root, "ran.txt");
    // The script writes its arguments to the marker, so the test checks that the quoted path is
    // split off and only --silent reaches the program.
    var app = Desktop(null, $"\"{Script("uninstall.sh", $"echo \"$@\" > '{marker}'")}\" --silent");

    app.Uninstall(AppPackage.RemovalType.CurrentUser);

    Assert.Equal("--silent", File.ReadAllText(marker).Trim());
    Assert.False(app.RestartRequired);
  }

  [Fact]
  public void DesktopUninstaller_ExitCodes_FailOrAskForARestart()
  {
    var failing = Desktop(null, Script("fail.sh", "exit 5"));
    var ex = Assert.Throws<UninstallerFailedException>(() => failing.Uninstall(AppPackage.RemovalType.CurrentUser));
    Assert.Equal(5, ex.ExitCode);
    Assert.False(ex.Cancelled || ex.StillRunning);

    // An uninstaller that cannot be started gives no exit code at all, unlike one that runs and
    // exits with 5.
    var notStarted = Assert.Throws<UninstallerFailedException>(() => Desktop(null, Path.Combine(_Root, "missing.exe")).Uninstall(AppPackage.RemovalType.CurrentUser));
    Assert.Null(notStarted.ExitCode);

    // Windows' codes for "cancelled" and "restart needed" don't fit a Linux exit status.
    var app = Desktop(null, "u.exe");
    // These codes are fed in directly: 1602 must mark the failure as cancelled, and 3010 must set
    // RestartRequired instead of throwing.
    Assert.True(Assert.Throws<UninstallerFailedException>(() => app.ApplyUninstallerExitCode(1602)).Cancelled);
    var reboot = Desktop(null, "u.exe");
    reboot.ApplyUninstallerExitCode(3010);
    Assert.True(reboot.RestartRequired);
  }

  [Fact]
  public async Task ElevationClient_BrokerThatEndsOrDoesNotStart_GivesAFailedResponse()
  {
    using var unavailable = new NamedPipeElevationService(Script("broker.sh", "exit 69"));
    // A broker that exits with 69 before connecting must yield a failed response whose error names
    // that code; WaitAsync keeps a hang from stalling the run.
    var ended = await unavailable.ExecuteAsync(new CreateSystemRestorePointCommand { Description = "test" }).WaitAsync(TimeSpan.FromSeconds(30));
    Assert.False(ended.Success);
    Assert.Contains("69", ended.Error);

    using var missing = new NamedPipeElevationService(Path.Combine(_Root, "no-such-broker"));
    var notStarted = await missing.ExecuteAsync(new CreateSystemRestorePointCommand()).WaitAsync(TimeSpan.FromSeconds(30));
    Assert.False(notStarted.Success);
  }

  [Fact]
  public async Task ElevationClient_SendsTheCommandToTheBroker()
  {
    // A broker that answers one command: it connects to the pipe (a socket here) it is given.
    var log = Path.Combine(_Root, "command.json");
    // .NET on Unix maps a pipe name to a socket at /tmp/CoreFxPipe_ plus the name, which the
    // script takes from its third argument; the Python part stores the first line it reads and
    // answers with one JSON line.
    var broker = Script("echo-broker.sh",
      $"sock=\"/tmp/CoreFxPipe_$3\"\n" +
      $"exec python3 -c \"import socket,sys\ns=socket.socket(socket.AF_UNIX)\ns.connect(sys.argv[1])\nf=s.makefile('rw')\nopen(sys.argv[2],'w').write(f.readline())\nf.write('{{\\\"Success\\\":true}}\\n');f.flush()\" \"$sock\" '{log}'");
    using var service = new NamedPipeElevationService(broker);

    var response = await service.ExecuteAsync(new CreateSystemRestorePointCommand { Description = "Before removal" }).WaitAsync(TimeSpan.FromSeconds(30));

    Assert.True(response.Success, response.Error);
    Assert.Contains("\"command\":\"CreateSystemRestorePoint\"", File.ReadAllText(log));
    Assert.Contains("Before removal", File.ReadAllText(log));
  }

  private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
  {
    public void Report(T value) => report(value);
  }
}
