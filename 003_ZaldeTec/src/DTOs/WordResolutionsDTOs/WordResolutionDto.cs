/*
 * Immutable record pairing an IsTaken flag with an array of suggestion strings.
 */
namespace ZaldeTec.DTOs.WordResolutionsDTOs
{
    public record WordResolutionDto(bool IsTaken, string[] Suggestions);
}
