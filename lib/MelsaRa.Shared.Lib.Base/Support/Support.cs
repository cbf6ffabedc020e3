using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Base.Support;

/// <summary>
/// Where a program runs outside a normal Windows installation.
/// </summary>
public static class RecoveryEnvironment
{
  /// <summary>
  /// Windows PE (and the recovery environment built on it) marks itself with the MiniNT key.
  /// </summary>
  public static bool AmIPE =>
    OperatingSystem.IsWindows() && RegistryWrapper.KeyExists(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\MiniNT");

  /// <summary>
  /// Started from a boot medium: Windows PE with its system on the RAM drive X:.
  /// </summary>
  public static bool AmIBlueCon =>
    AmIPE && Environment.GetFolderPath(Environment.SpecialFolder.Windows).StartsWith("X:", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Registry access that answers null or false instead of throwing.
/// </summary>
public static class RegistryWrapper
{
  public static object? Read(RegistryKey hive, string keyPath, string valueName)
  {
    if (!OperatingSystem.IsWindows())
      return null;
    try
    {
      using var key = hive.OpenSubKey(keyPath, false);
      return key?.GetValue(valueName);
    }
    catch (Exception)
    {
      return null;
    }
  }

  public static bool Write(RegistryKey hive, string keyPath, string valueName, object value, RegistryValueKind valueKind)
  {
    if (!OperatingSystem.IsWindows())
      return false;
    try
    {
      using var key = hive.CreateSubKey(keyPath, true);
      // A DWORD above int.MaxValue keeps its bits.
      if (valueKind == RegistryValueKind.DWord && value is uint dword)
        value = unchecked((int)dword);
      key.SetValue(valueName, value, valueKind);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  /// <summary>
  /// Deletes the value; a value that is not there counts as deleted.
  /// </summary>
  public static bool DeleteKey(RegistryKey hive, string keyPath, string valueName)
  {
    if (!OperatingSystem.IsWindows())
      return false;
    try
    {
      using var key = hive.OpenSubKey(keyPath, true);
      key?.DeleteValue(valueName, false);
      return true;
    }
    catch (Exception)
    {
      return false;
    }
  }

  internal static bool KeyExists(RegistryKey hive, string keyPath)
  {
    if (!OperatingSystem.IsWindows())
      return false;
    try
    {
      using var key = hive.OpenSubKey(keyPath, false);
      return key != null;
    }
    catch (Exception)
    {
      return false;
    }
  }
}

public static class ProcessManager
{
  public class Parameters
  {
    public bool RunAsAdmin { get; set; }
    public string WorkingDirectory { get; set; } = string.Empty;
    public string[]? Args { get; set; }
  }

  /// <summary>
  /// Starts the program with the arguments passed on as they are (quoted where needed); with
  /// RunAsAdmin through the "runas" verb, which asks for elevation.
  /// </summary>
  public static void StartProcess(string fileName, Parameters parameters)
  {
    var startInfo = new ProcessStartInfo(fileName)
    {
      WorkingDirectory = parameters.WorkingDirectory,
      UseShellExecute = parameters.RunAsAdmin,
    };
    if (parameters.RunAsAdmin)
    {
      // The shell takes one argument string only.
      startInfo.Verb = "runas";
      startInfo.Arguments = string.Join(" ", (parameters.Args ?? []).Select(QuoteArgument));
    }
    else
    {
      foreach (var arg in parameters.Args ?? [])
        startInfo.ArgumentList.Add(arg);
    }
    Process.Start(startInfo)?.Dispose();
  }

  internal static string QuoteArgument(string arg)
  {
    if (arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0)
      return arg;
    var quoted = new StringBuilder("\"");
    var backslashes = 0;
    foreach (var c in arg)
    {
      if (c == '\\') { backslashes++; continue; }
      // Backslashes before a quote are doubled, and the quote escaped.
      quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
      backslashes = 0;
    }
    return quoted.Append('\\', backslashes * 2).Append('"').ToString();
  }
}

/// <summary>
/// A plain-text report for support: a header, label-value lines, separators and files.
/// </summary>
public class SupportText
{
  private readonly StringBuilder _Text = new();

  public SupportText(string productName, string version)
  {
    _Text.AppendLine($"{productName} {version}");
    _Text.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
    AddSeparator();
  }

  public void AddText(string text) => _Text.AppendLine(text);

  public void AddText(string label, string? text) => _Text.AppendLine($"{label}: {text}");

  public void AddSeparator() => _Text.AppendLine(new string('-', 40));

  /// <summary>
  /// The file's content under the label, or a note that it is missing or unreadable.
  /// </summary>
  public void AddFile(string label, string fileName)
  {
    _Text.AppendLine($"{label}: {fileName}");
    try
    {
      _Text.AppendLine(File.Exists(fileName) ? File.ReadAllText(fileName) : "(file not found)");
    }
    catch (Exception ex)
    {
      _Text.AppendLine($"(not readable: {ex.Message})");
    }
  }

  public string Text => _Text.ToString();
}

public static class StringEx
{
  /// <summary>
  /// The singular text for a count of one, else the plural, with the count filled in as {0}.
  /// </summary>
  public static string DecideOnCount1orN(int count, string text1, string textN) =>
    string.Format(count == 1 ? text1 : textN, count);
}

/// <summary>
/// One running instance per GUID, through a named mutex of the session.
/// </summary>
public class SingleInstance(Guid instanceGuid)
{
  private Mutex? _Mutex;
  private bool _Owned;

  /// <summary>
  /// True for the first instance, which then holds the mutex until DeInitialize. A later
  /// instance gets false and, unless <paramref name="silent"/>, asks the first one's main window
  /// to come to the front.
  /// </summary>
  public bool IsFirstInstanceOfApplication(bool silent)
  {
    if (_Owned)
      return true;
    _Mutex ??= new Mutex(false, $@"Local\{instanceGuid:B}");
    try
    {
      _Owned = _Mutex.WaitOne(0);
    }
    catch (AbandonedMutexException)
    {
      // The earlier instance ended without releasing it: this one is first now.
      _Owned = true;
    }
    if (!_Owned && !silent)
      ActivateFirstInstance();
    return _Owned;
  }

  public void DeInitialize()
  {
    if (_Owned)
      _Mutex?.ReleaseMutex();
    _Owned = false;
    _Mutex?.Dispose();
    _Mutex = null;
  }

  /// <summary>
  /// The window message a later instance broadcasts; the first instance's main window answers it
  /// by coming to the front (0 where there are no window messages).
  /// </summary>
  public static int ActivateMessage { get; } = OperatingSystem.IsWindows() ? RegisterWindowMessage("MelsaRa.SingleInstance.Activate") : 0;

  private static void ActivateFirstInstance()
  {
    if (ActivateMessage != 0)
      PostMessage(new IntPtr(0xFFFF), ActivateMessage, IntPtr.Zero, IntPtr.Zero);
  }

  [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  private static extern int RegisterWindowMessage(string message);

  [System.Runtime.InteropServices.DllImport("user32.dll")]
  private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
}
