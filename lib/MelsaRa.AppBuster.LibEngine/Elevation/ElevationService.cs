using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelsaRa.Shared.Lib.Base.Security;
using static MelsaRa.Shared.Lib.Base.Logging.Internals;

namespace MelsaRa.AppBuster.LibEngine.Elevation;

/// <summary>
/// Runs work that needs administrator rights in an elevated process.
/// </summary>
public interface IElevationService
{
  Task<ElevationResponse> ExecuteAsync(ElevationCommand command);
}

/// <summary>
/// A request to the elevated side; sent as one line of JSON with its kind in "command".
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "command")]
[JsonDerivedType(typeof(CreateSystemRestorePointCommand), "CreateSystemRestorePoint")]
[JsonDerivedType(typeof(RemovePackageCommand), "RemovePackage")]
[JsonDerivedType(typeof(DeleteLeftoversCommand), "DeleteLeftovers")]
[JsonDerivedType(typeof(CloseProcessesCommand), "CloseProcesses")]
[JsonDerivedType(typeof(WingetUpgradeCommand), "WingetUpgrade")]
public abstract class ElevationCommand;

public class CreateSystemRestorePointCommand : ElevationCommand
{
  public string? Description { get; set; }
}

/// <summary>
/// Removes a package for all users, and de-provisions its family from the machine when asked.
/// </summary>
public class RemovePackageCommand : ElevationCommand
{
  public List<string> PackageFullNames { get; set; } = [];
  public string? DeprovisionFamilyName { get; set; }
}

/// <summary>
/// Deletes folders and registry keys that a removed app left behind (or marks them for deletion
/// at the next start of Windows).
/// </summary>
public class DeleteLeftoversCommand : ElevationCommand
{
  public List<string> Folders { get; set; } = [];
  public List<string> RegistryKeys { get; set; } = [];
  public bool OnReboot { get; set; }
}

/// <summary>
/// Ends the processes that hold files of an app.
/// </summary>
public class CloseProcessesCommand : ElevationCommand
{
  public List<int> ProcessIds { get; set; } = [];
}

/// <summary>
/// Upgrades one winget package.
/// </summary>
public class WingetUpgradeCommand : ElevationCommand
{
  public string PackageId { get; set; } = string.Empty;
}

public class ElevationResponse
{
  public bool Success { get; set; }
  public string? Error { get; set; }

  internal static ElevationResponse Failed(string error) => new() { Success = false, Error = error };
}

/// <summary>
/// The user declined the elevation prompt.
/// </summary>
public class ElevationDeclinedException(string message) : Exception(message);

/// <summary>
/// The client of the elevation channel: starts the program's executable elevated as a broker
/// (--elevated-broker --pipe &lt;name&gt; --parent-pid &lt;pid&gt;), which connects to the pipe
/// this process serves, and sends it one command per line, each answered by one line. A broker
/// that ends without answering gives a failed response.
/// </summary>
public sealed class NamedPipeElevationService(string executablePath) : IElevationService, IDisposable
{
  private const int ERROR_CANCELLED = 1223;

  /// <summary>
  /// How long the broker may take to connect (the user answers the elevation prompt meanwhile).
  /// </summary>
  private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(60);

  private readonly SemaphoreSlim _Lock = new(1, 1);
  private NamedPipeServerStream? _Pipe;
  private StreamReader? _Reader;
  private StreamWriter? _Writer;
  private Process? _Broker;

  public async Task<ElevationResponse> ExecuteAsync(ElevationCommand command)
  {
    await _Lock.WaitAsync().ConfigureAwait(false);
    try
    {
      if (_Pipe is not { IsConnected: true })
      {
        var failure = await ConnectAsync().ConfigureAwait(false);
        if (failure != null)
          return failure;
      }
      await _Writer!.WriteLineAsync(JsonSerializer.Serialize(command)).ConfigureAwait(false);
      var answer = await _Reader!.ReadLineAsync().ConfigureAwait(false);
      if (answer == null)
      {
        CloseChannel();
        return ElevationResponse.Failed("The elevation broker ended without answering.");
      }
      return JsonSerializer.Deserialize<ElevationResponse>(answer) ?? ElevationResponse.Failed("The elevation broker gave an empty answer.");
    }
    catch (ElevationDeclinedException)
    {
      throw;
    }
    catch (Exception ex)
    {
      CloseChannel();
      return ElevationResponse.Failed(ex.Message);
    }
    finally
    {
      _Lock.Release();
    }
  }

  /// <summary>
  /// Null once the broker is connected; otherwise the failed response to give.
  /// </summary>
  private async Task<ElevationResponse?> ConnectAsync()
  {
    CloseChannel();
    var pipeName = $"AppBuster.Elevation.{Environment.ProcessId}.{Guid.NewGuid():N}";
    _Pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    // Elevated already: the broker is started as it is; otherwise Windows asks the user.
    var start = new ProcessStartInfo(executablePath) { UseShellExecute = !UserRole.IsAdministrator && OperatingSystem.IsWindows() };
    string[] args = ["--elevated-broker", "--pipe", pipeName, "--parent-pid", Environment.ProcessId.ToString()];
    if (start.UseShellExecute)
    {
      start.Verb = "runas";
      start.Arguments = string.Join(" ", args);
    }
    else
    {
      foreach (var arg in args)
        start.ArgumentList.Add(arg);
    }
    try
    {
      _Broker = Process.Start(start);
    }
    catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_CANCELLED)
    {
      CloseChannel();
      throw new ElevationDeclinedException("The elevation was declined.");
    }
    catch (Exception ex)
    {
      CloseChannel();
      return ElevationResponse.Failed($"The elevation broker did not start: {ex.Message}");
    }
    if (_Broker == null)
    {
      CloseChannel();
      return ElevationResponse.Failed("The elevation broker did not start.");
    }

    using var timeout = new CancellationTokenSource(ConnectTimeout);
    var connected = _Pipe.WaitForConnectionAsync(timeout.Token);
    var exited = _Broker.WaitForExitAsync(timeout.Token);
    var first = await Task.WhenAny(connected, exited).ConfigureAwait(false);
    if (first != connected || !connected.IsCompletedSuccessfully)
    {
      var reason = _Broker.HasExited ? $"The elevation broker ended without answering (exit code {_Broker.ExitCode})." : "The elevation broker did not connect.";
      Log?.Info(reason);
      timeout.Cancel();
      CloseChannel();
      return ElevationResponse.Failed(reason);
    }
    _Reader = new StreamReader(_Pipe);
    _Writer = new StreamWriter(_Pipe) { AutoFlush = true };
    return null;
  }

  private void CloseChannel()
  {
    _Reader = null;
    _Writer = null;
    try { _Pipe?.Dispose(); } catch (Exception) { }
    _Pipe = null;
    _Broker?.Dispose();
    _Broker = null;
  }

  /// <summary>
  /// Ends the channel; the broker ends when its pipe closes.
  /// </summary>
  public void Dispose()
  {
    _Lock.Wait();
    try { CloseChannel(); }
    finally { _Lock.Release(); }
  }
}
