namespace MelsaRa.Shared.Lib.Base.Localization;

/// <summary>
/// Holds the replacement texts for the tokens (#APPNAME# …) in the resource strings; the
/// resource classes that <see cref="CustomResourceManager"/> prepared apply them to every string
/// they return.
/// </summary>
public class AppResourceManager
{
  private static volatile KeyValuePair<string, string>[] _Replacements = [];

  public void SetReplacements(ReplacementTexts replacementTexts)
  {
    replacementTexts.Finish();
    _Replacements = replacementTexts.Table!;
  }

  internal static string? Replace(string? text)
  {
    var replacements = _Replacements;
    if (string.IsNullOrEmpty(text) || replacements.Length == 0 || !text.Contains('#'))
      return text;
    foreach (var (token, replacement) in replacements)
      text = text.Replace(token, replacement, StringComparison.Ordinal);
    return text;
  }

  public class ReplacementTexts
  {
    private readonly Dictionary<string, string> _Texts = new(StringComparer.Ordinal);
    internal KeyValuePair<string, string>[]? Table { get; private set; }

    /// <summary>
    /// A later text for the same token wins; no change after Finish.
    /// </summary>
    public void AddReplacement(string token, string text)
    {
      if (Table != null)
        throw new InvalidOperationException("The replacement texts are finished.");
      _Texts[token] = text;
    }

    /// <summary>
    /// Closes the table; longer tokens are replaced first, so no token eats part of another.
    /// </summary>
    public void Finish() =>
      Table ??= _Texts.OrderByDescending(t => t.Key.Length).ToArray();
  }
}
