/*
 * Plain data records with no behavior; modifier children are string-to-string pairs.
 */
namespace ZaldeTec.DTOs.ResourcesDTOs;

public record ResourceAccessibilityCheckResult(bool Accessible, string Message);

public sealed record ResourceModifierDTO(string Self, Dictionary<string, string> Children);
