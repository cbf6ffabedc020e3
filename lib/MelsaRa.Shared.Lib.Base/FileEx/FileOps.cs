using System.Diagnostics;

namespace MelsaRa.Shared.Lib.Base.FileEx;

public static class FileOps
{
  /// <summary>
  /// Joins a folder with a relative path that may start and end with a separator, e.g.
  /// ("C:\Users\x\AppData\Local", @"\Company\App\") gives "C:\Users\x\AppData\Local\Company\App\".
  /// </summary>
  public static string PathCombine(string path1, string path2)
  {
    var relative = path2.Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
    return Path.Combine(path1, relative);
  }
}

public static class LockedFile
{
  /// <summary>
  /// Creates the file (and its folders) for writing, truncated, shared with no other writer.
  /// </summary>
  public static Stream CreateTextFile(string fileName)
  {
    if (Path.GetDirectoryName(fileName) is { Length: > 0 } folder)
      Directory.CreateDirectory(folder);
    return new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None);
  }
}

public static class PathEx
{
  /// <summary>
  /// Replaces every character that is not allowed in a file name on Windows (and on this system)
  /// with the replacement.
  /// </summary>
  public static string SanitizeFilename(string fileName, string replacement)
  {
    var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
    var result = new System.Text.StringBuilder(fileName.Length);
    foreach (var c in fileName)
    {
      if (invalid.Contains(c) || c < 32)
        result.Append(replacement);
      else
        result.Append(c);
    }
    return result.ToString();
  }
}

public static class BrowseFolder
{
  /// <summary>
  /// Opens the folder in the system's file manager.
  /// </summary>
  public static void Open(string folder)
  {
    if (OperatingSystem.IsWindows())
      Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { folder }, UseShellExecute = false });
    else
      Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
  }
}
