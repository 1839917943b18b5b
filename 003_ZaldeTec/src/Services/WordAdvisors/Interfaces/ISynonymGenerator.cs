namespace ZaldeTec.Services.WordAdvisors.Interfaces;

/// <summary>
/// Generates synonym candidates for a normalized original word.
/// </summary>
public interface ISynonymGenerator
{
  /// <summary>
  /// Returns a set of synonym candidates for the specified word.
  /// </summary>
  /// <param name="originalWord">Normalized original word to expand.</param>
  HashSet<string> Generate(string originalWord);
}
