/*
 * Immutable record pairing a proposed word with a sequence of regex mask pattern strings.
 */
using System.Collections.Generic;

namespace ZaldeTec.DTOs.WordResolutionsDTOs
{
    public record UnmaskOriginalWordDto(string proposedWord,
        IEnumerable<string> regexMasksPatterns) { }
}
