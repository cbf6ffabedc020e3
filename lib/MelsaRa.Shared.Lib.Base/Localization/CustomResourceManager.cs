using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>
/// Puts a token-replacing ResourceManager behind the generated resource classes (every
/// <c>*.Properties.Resources</c> of the program and of the shared libraries), so the strings they
/// return carry the texts that <see cref="AppResourceManager.SetReplacements"/> set.
/// </summary>
public static class CustomResourceManager
{
  /// <summary>
  /// Must run before the first resource is read (the program calls it from its module
  /// initializer): a resource class that has already made its manager keeps it.
  /// </summary>
  public static void Install(Assembly assembly)
  {
    var assemblies = new List<Assembly> { assembly };
    foreach (var name in assembly.GetReferencedAssemblies())
    {
      if (!name.Name!.StartsWith("MelsaRa.", StringComparison.Ordinal))
        continue;
      try { assemblies.Add(Assembly.Load(name)); }
      catch (Exception) { /* an optional library that is not there */ }
    }
    foreach (var a in assemblies)
      InstallInto(a);
  }

  /// <summary>
  /// The generated classes are found by their embedded ".Properties.Resources.resources", so no
  /// other type of the assembly is loaded at start-up.
  /// </summary>
  private static void InstallInto(Assembly assembly)
  {
    const string Suffix = ".Properties.Resources.resources";
    foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.EndsWith(Suffix, StringComparison.Ordinal)))
    {
      var baseName = resource[..^".resources".Length];
      var field = assembly.GetType(baseName)?.GetField("resourceMan", BindingFlags.Static | BindingFlags.NonPublic);
      if (field is null || field.FieldType != typeof(ResourceManager) || field.GetValue(null) != null)
        continue;
      field.SetValue(null, new ReplacingResourceManager(baseName, assembly));
    }
  }

  private sealed class ReplacingResourceManager(string baseName, Assembly assembly) : ResourceManager(baseName, assembly)
  {
    public override string? GetString(string name, CultureInfo? culture) =>
      AppResourceManager.Replace(base.GetString(name, culture));
  }
}
