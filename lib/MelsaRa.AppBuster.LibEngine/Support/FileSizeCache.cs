using System.Collections.Concurrent;
using System.Globalization;

namespace MelsaRa.AppBuster.LibEngine.Support;

/// <summary>
/// Sizes of programs' folders, kept with the program's version and the folder's last write time so
/// that an unchanged program is not summed again; Save writes them to a file in the program's local
/// data folder, which the next run reads.
/// </summary>
public static class FileSizeCache
{
  private static readonly ConcurrentDictionary<string, (long Size, string Stamp)> Sizes = new(StringComparer.OrdinalIgnoreCase);
  private static bool _Loaded;
  private static readonly object LoadLock = new();

  /// <summary>
  /// The cache file (default: the program's folder under the local application data, named after
  /// its company and product).
  /// </summary>
  public static string FileName { get; } = DefaultFileName();

  /// <summary>
  /// The size of all files below the folder; 0 for a folder that is not there. A program's folder
  /// (<paramref name="version"/> given) comes from the cache while the version and the folder's
  /// last write time are unchanged, as a program changes its files with its version. Any other
  /// folder (data) is summed each time: a change deeper down leaves the folder's time as it is.
  /// </summary>
  public static long GetFolderSize(string? folder, string? version = null)
  {
    if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
      return 0;
    if (version == null)
      return SumFolder(folder);
    EnsureLoaded();
    var stamp = $"{version}|{Directory.GetLastWriteTimeUtc(folder).Ticks.ToString(CultureInfo.InvariantCulture)}";
    if (Sizes.TryGetValue(folder, out var cached) && cached.Stamp == stamp)
      return cached.Size;
    var size = SumFolder(folder);
    Sizes[folder] = (size, stamp);
    return size;
  }

  private static long SumFolder(string folder)
  {
    long size = 0;
    var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
    foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
      size += file.Length;
    return size;
  }

  public static void Save()
  {
    EnsureLoaded();
    if (Path.GetDirectoryName(FileName) is { Length: > 0 } folder)
      Directory.CreateDirectory(folder);
    File.WriteAllLines(FileName, Sizes.Select(s =>
      string.Join('\t', s.Value.Size.ToString(CultureInfo.InvariantCulture), s.Value.Stamp, s.Key)));
  }

  private static void EnsureLoaded()
  {
    lock (LoadLock)
    {
      if (_Loaded)
        return;
      _Loaded = true;
      try
      {
        if (!File.Exists(FileName))
          return;
        foreach (var line in File.ReadLines(FileName))
        {
          var parts = line.Split('\t', 3);
          if (parts.Length == 3 && long.TryParse(parts[0], CultureInfo.InvariantCulture, out var size))
            Sizes.TryAdd(parts[2], (size, parts[1]));
        }
      }
      catch (Exception)
      {
        // A damaged cache is rebuilt.
      }
    }
  }

  private static string DefaultFileName()
  {
    var entry = System.Reflection.Assembly.GetEntryAssembly();
    var company = entry?.GetCustomAttributes(typeof(System.Reflection.AssemblyCompanyAttribute), false)
      .OfType<System.Reflection.AssemblyCompanyAttribute>().FirstOrDefault()?.Company;
    var product = entry?.GetCustomAttributes(typeof(System.Reflection.AssemblyProductAttribute), false)
      .OfType<System.Reflection.AssemblyProductAttribute>().FirstOrDefault()?.Product;
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      company ?? "MelsaRa", product ?? "AppBuster", "FileSizeCache.tsv");
  }
}
