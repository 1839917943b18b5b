/*
 * Record that passes its taken flag and suggestion array straight to the WordResolutionDto
 * constructor.
 */
namespace ZaldeTec.DTOs.WordResolutionsDTOs;

public record DataSetNamingResolutionDto(bool IsTaken, string[] Suggestions) : WordResolutionDto(IsTaken, Suggestions);
