using System.Globalization;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Logging;

/// <summary>
/// Ordered by severity: a log writes the messages of its level and above.
/// </summary>
public enum LogLevel
{
  Debug,
  Info,
  Warning,
  Error,
}

/// <summary>
/// The process-wide log; null while logging is off.
/// </summary>
public static class Internals
{
  public static Log? Log { get; set; }
}

/// <summary>
/// A text log file, one line per message: time, prefix, level and the formatted text. Safe to
/// call from several threads.
/// </summary>
public class Log
{
  private readonly object _Lock = new();
  private StreamWriter? _Writer;
  private string _Prefix = string.Empty;
  private LogLevel _Level = LogLevel.Info;

  /// <summary>
  /// Opens the log file. <paramref name="append"/> keeps the lines of earlier runs; otherwise
  /// <paramref name="overwrite"/> starts the file anew, and without either an existing file is
  /// left alone and the log goes to a file named with the date and time, as it does always with
  /// <paramref name="dateTimeDifferent"/>.
  /// </summary>
  public void Initialize(string fileName, string prefix, LogLevel logLevel, bool overwrite, bool dateTimeDifferent, bool append)
  {
    lock (_Lock)
    {
      CloseWriter();
      if (dateTimeDifferent || (!append && !overwrite && File.Exists(fileName)))
        fileName = Path.Combine(Path.GetDirectoryName(fileName) ?? string.Empty,
          $"{Path.GetFileNameWithoutExtension(fileName)}_{DateTime.Now:yyyyMMdd_HHmmss}{Path.GetExtension(fileName)}");
      if (Path.GetDirectoryName(fileName) is { Length: > 0 } folder)
        Directory.CreateDirectory(folder);

      var stream = new FileStream(fileName, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
      _Writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
      _Prefix = prefix;
      _Level = logLevel;
    }
  }

  /// <summary>
  /// Closes the file; later messages are dropped.
  /// </summary>
  public void DeInitialize()
  {
    lock (_Lock)
      CloseWriter();
  }

  public void Debug(string format, params object?[] args) => Write(LogLevel.Debug, null, format, args);

  public void Info(string format, params object?[] args) => Write(LogLevel.Info, null, format, args);

  public void Warning(string format, params object?[] args) => Write(LogLevel.Warning, null, format, args);

  /// <summary>
  /// An exception among the arguments is written in full below the line.
  /// </summary>
  public void Error(string format, params object?[] args) => Write(LogLevel.Error, null, format, args);

  public void Error(Exception exception, string format, params object?[] args) => Write(LogLevel.Error, exception, format, args);

  private void Write(LogLevel level, Exception? exception, string format, object?[] args)
  {
    if (level < _Level)
      return;

    var text = new StringBuilder();
    text.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture))
        .Append(' ').Append(_Prefix)
        .Append(' ').Append(level.ToString().ToUpperInvariant())
        .Append(' ').Append(Format(format, args));
    foreach (var ex in args.OfType<Exception>().Prepend(exception).OfType<Exception>())
      text.AppendLine().Append(ex);

    lock (_Lock)
      _Writer?.WriteLine(text.ToString());
  }

  /// <summary>
  /// A text that is no valid format string (it may carry an exception's message with braces) is
  /// written as it is.
  /// </summary>
  private static string Format(string format, object?[] args)
  {
    if (args.Length == 0)
      return format;
    try
    {
      return string.Format(CultureInfo.InvariantCulture, format, args);
    }
    catch (FormatException)
    {
      return format;
    }
  }

  private void CloseWriter()
  {
    _Writer?.Dispose();
    _Writer = null;
  }
}
