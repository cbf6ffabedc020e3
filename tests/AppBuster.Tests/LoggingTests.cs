/*
 * Tests the Log class by reading back the file it writes. Each test builds a log path inside a
 * temporary folder, calls Initialize, writes some messages, calls DeInitialize and then reads the
 * file as lines. The tests cover appending across two Log instances on one file, dropping messages
 * below the level, overwriting an old file, and keeping lines whole when many threads write at
 * once.
 */
using MelsaRa.Shared.Lib.Base.Logging;

namespace AppBuster.Tests;

public sealed class LoggingTests : IDisposable
{
  /// <summary>
  /// xUnit makes a new instance for each test, so every test gets its own folder, and Dispose
  /// deletes that folder recursively.
  /// </summary>
  private readonly string _Folder = Directory.CreateTempSubdirectory("ab-log-").FullName;

  public void Dispose() => Directory.Delete(_Folder, true);

  [Fact]
  public void Append_KeepsEarlierRuns_AndDropsMessagesUnderTheLevel()
  {
    // The "sub" folder does not exist yet, so File.ReadAllLines at the end only succeeds if the
    // log creates it.
    var file = Path.Combine(_Folder, "sub", "app.log");

    var first = new Log();
    first.Initialize(file, "LORVAVIK", LogLevel.Info, overwrite: false, dateTimeDifferent: false, append: true);
    first.Info("run {0}", 1);
    // Debug is below the Info level, so this text must not reach the file.
    first.Debug("hidden");
    first.DeInitialize();
    // This is written after DeInitialize, and the last assertion expects it to be missing from the
    // file.
    first.Info("after close");

    var second = new Log();
    // The file and append: true are the same as before, so the first run's line must survive,
    // while the Warning level drops the Info call below.
    second.Initialize(file, "LORVAVIK", LogLevel.Warning, overwrite: false, dateTimeDifferent: false, append: true);
    second.Info("under the level");
    second.Error("failed: {0}", new InvalidOperationException("boom"));
    // Here the exception comes first and the message has an unmatched brace: the assertions expect
    // the text written as is, with the exception on a following line that starts with its type
    // name.
    second.Error(new ArgumentException("bad arg"), "with {braces");
    second.DeInitialize();

    var lines = File.ReadAllLines(file);
    // Only the end of each line is checked, " <name> <LEVEL> <message>", so the leading part of
    // the line is not fixed by the test.
    Assert.Contains(lines, l => l.EndsWith(" LORVAVIK INFO run 1"));
    // An exception given as a format argument is written on the same line as its type name and
    // message.
    Assert.Contains(lines, l => l.Contains(" LORVAVIK ERROR failed: System.InvalidOperationException: boom"));
    Assert.Contains(lines, l => l.Contains(" ERROR with {braces"));
    Assert.Contains(lines, l => l.StartsWith("System.ArgumentException: bad arg"));
    Assert.DoesNotContain(lines, l => l.Contains("hidden") || l.Contains("under the level") || l.Contains("after close"));
  }

  [Fact]
  public void Overwrite_StartsTheFileAnew()
  {
    var file = Path.Combine(_Folder, "app.log");
    // Assert.Single over all lines shows that overwrite: true removes this older line.
    File.WriteAllText(file, "old line\n");

    var log = new Log();
    log.Initialize(file, "P", LogLevel.Debug, overwrite: true, dateTimeDifferent: false, append: false);
    log.Debug("new");
    log.DeInitialize();

    Assert.Single(File.ReadAllLines(file), l => l.EndsWith(" P DEBUG new"));
  }

  [Fact]
  public void ConcurrentCalls_WriteWholeLines()
  {
    var file = Path.Combine(_Folder, "threads.log");
    var log = new Log();
    log.Initialize(file, "T", LogLevel.Info, overwrite: true, dateTimeDifferent: false, append: false);

    // 200 Info calls come from pool threads; a count of exactly 200 lines, each matching the
    // pattern, shows that no writes interleave.
    Parallel.For(0, 200, i => log.Info("message {0}", i));
    log.DeInitialize();

    var lines = File.ReadAllLines(file);
    Assert.Equal(200, lines.Length);
    Assert.All(lines, l => Assert.Matches(@" T INFO message \d+$", l));
  }
}
