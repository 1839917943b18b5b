/*
 * Groups a word array with two byte settings, each limited to 0–255.
 */
namespace ZaldeTec.DTOs.WordResolutionsDTOs;

public record SeriesOfWordsWithAdditionalNumbersOptionsDto(
    string[] Words,
    byte MinAdditionalNumber,
    byte MaxIncrementStep
);
