using System.Linq.Expressions;
using System.Text.RegularExpressions;
using ZaldeTec.DTOs.WordResolutionsDTOs;
using ZaldeTec.Services.WordAdvisors.Helpers;
using ZaldeTec.Services.WordAdvisors.Interfaces;

namespace ZaldeTec.Services.WordAdvisors;

public class BaseWordAdvisor : IWordAdvisor
{

    /// <summary>
    /// Попытка раскрыть слово с маской: working_2023-01-02_0001 -> working
    /// Для этого перебираются списки разных паттернов.
    /// </summary>
    public bool TryUnmaskOriginalWord(UnmaskOriginalWordDto dto, out string unmaskWord)
    {
        // On null or blank input, or when no pattern matches, the out value stays the proposed
        // word and the result is false.
        unmaskWord = dto.proposedWord;

        if (!string.IsNullOrWhiteSpace(unmaskWord))
        {
            // The first matching pattern wins, so list order decides which suffix is stripped.
            // Each pattern needs a group named originalWord.
            foreach (var pattern in dto.regexMasksPatterns)
            {
                var m = Regex.Match(dto.proposedWord, pattern);
                if (m.Success)
                {
                    unmaskWord = m.Groups["originalWord"].Value;
                    return true;
                }
            }
        }

        return false;
    }


    #region SeriesOfWordsWithAdditionalNumbers

    /// <summary>
    /// Сгенерировать список слов-кандидатов для потенциального проверочного перебора.
    /// Для каждого слова строится серия: само слово, затем слово с добавленным числом (word_N).
    /// </summary>
    public IEnumerable<string[]> GenerateSeriesOfWordsWithAdditionalNumbers(
        SeriesOfWordsWithAdditionalNumbersOptionsDto dto)
    {
        // Example: MinAdditionalNumber 1 and MaxIncrementStep 3 give start 0 and count 5, so the
        // series is word, word_1 … word_4.
        var startNumber = dto.MinAdditionalNumber - 1;
        var endNumber =
            dto.MinAdditionalNumber + dto.MaxIncrementStep + 1;

        foreach (var basePart in dto.Words)
            yield return GenerateWordsRangeWithAdditionalNumbers(basePart, startNumber, endNumber);
    }

    /// <summary>
    /// На входе группы слов-кандидатов.
    /// На выходе из каждой группы первое слово, которого нет в БД (или отмеченное как отсутствующее).
    /// </summary>
    public string[] FilterAvailableWords(IEnumerable<string[]> candidates,
        IReadOnlyDictionary<string, bool> existenceMap)
    {
        // Candidates are enumerated twice, here and in the loop below.
        var availableWords = new string[candidates.Count()];
        var right = 0;

        // A group with no free word adds nothing, so the result may be shorter than the input and
        // its indexes need not match the groups.
        foreach (var wordsPart in candidates)
        foreach (var word in wordsPart)
            // Если слово не найдено или false → можно использовать
            if (!existenceMap.TryGetValue(word, out var exists) || !exists)
            {
                availableWords[right++] = word;
                break; // Выходим из цикла, чтобы не добавлять дубликаты
            }

        return availableWords[0..right];
    }


    private string[] GenerateWordsRangeWithAdditionalNumbers(string basePart, int start, int count)
    {
        var words = new string[count];
        for (var i = 0; i < count; i++)
        {
            var num = start + i;
            // The first slot holds the bare word instead of word_{start}. A negative count throws.
            words[i] = num == start
                ? basePart // base word
                : basePart + "_" + num; //word composite with additional numbers
        }

        return words;
    }

    #endregion
}
