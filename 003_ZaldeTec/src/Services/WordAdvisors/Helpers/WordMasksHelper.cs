/*
 * Builds regex patterns that take a suffix off a word and capture what is left in the group
 * "originalWord", and builds the masked forms of a word that those patterns undo.
 */
namespace ZaldeTec.Services.WordAdvisors.Helpers;

public static class WordMasksHelper
{
    public static IEnumerable<string> GetBaseRegexMasksPatterns(string additionalWord)
    {
        // The doubled braces become {4} and {2} in the pattern. For example,
        // "working_0001_2023-01-02" with additionalWord "0001" matches the second pattern, which
        // captures "working".
        return
        [
            $"^(?<originalWord>.+)_{additionalWord}$",

            $"^(?<originalWord>.+)_{additionalWord}_\\d{{4}}-\\d{{2}}-\\d{{2}}$",

            $"^(?<originalWord>.+)_{additionalWord}_\\d+$",

            $"^(?<originalWord>.+)_{additionalWord}_\\d{{4}}-\\d{{2}}-\\d{{2}}_\\d+$",

            "^(?<originalWord>.+)_\\d{4}-\\d{2}-\\d{2}$",

            "^(?<originalWord>.+)_\\d+$"
        ];
    }

    public static string[] GenerateBaseMasksByWord(string originalWord, string additionalWord,
        DateOnly? date = null)
    {
        // Without a date, today's UTC date is used, formatted to match the \d{4}-\d{2}-\d{2}
        // patterns.
        var dateStr = (date ?? DateOnly.FromDateTime(DateTime.UtcNow)).ToString("yyyy-MM-dd");

        return
        [
            //originalWord_0001
            $"{originalWord}_{additionalWord}",

            //originalWord_2000-01-01
            $"{originalWord}_{dateStr}",

            //originalWord_0001_2000-01-01
            $"{originalWord}_{additionalWord}_{dateStr}"
        ];
    }
}
