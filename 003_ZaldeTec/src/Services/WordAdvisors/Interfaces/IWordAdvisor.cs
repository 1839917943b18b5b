using ZaldeTec.DTOs.WordResolutionsDTOs;

namespace ZaldeTec.Services.WordAdvisors.Interfaces;

/// <summary>
/// Advisor responsible for resolving word transformations and generating alternatives.
/// </summary>
public interface IWordAdvisor
{
  /// <summary>
  /// Attempts to produce the original word from its masked representation.
  /// </summary>
  /// <param name="dto">Unmask request parameters.</param>
  /// <param name="unmaskWord">Unmasked word when the operation succeeds.</param>
  /// <returns>True when the word was successfully unmasked; otherwise, false.</returns>
  bool TryUnmaskOriginalWord(UnmaskOriginalWordDto dto, out string unmaskWord);

  /// <summary>
  /// Generates candidate words where a synonym is combined with additional numeric suffixes.
  /// </summary>
  /// <param name="dto">Generation options.</param>
  IEnumerable<string[]> GenerateSeriesOfWordsWithAdditionalNumbers(SeriesOfWordsWithAdditionalNumbersOptionsDto dto);

  /// <summary>
  /// Filters candidates by availability in the provided existence map.
  /// </summary>
  /// <param name="candidates">All generated candidates.</param>
  /// <param name="existenceMap">Union candidate to existence flag.</param>
  string[] FilterAvailableWords(IEnumerable<string[]> candidates, IReadOnlyDictionary<string, bool> existenceMap);
}
