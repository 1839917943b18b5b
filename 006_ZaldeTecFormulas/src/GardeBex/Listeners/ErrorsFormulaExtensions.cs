/*
 * Turns a list of parsing exceptions into one localized, multi-line text. A title is chosen from
 * the number of errors, then one line per exception gives its position and a message picked by
 * exception kind. An empty list yields an empty string.
 */
using System.Text;
using Microsoft.Extensions.Localization;
using ZaldeTec.Formulas.Listeners;

namespace ZaldeTec.Formulas.GardeBex.Listeners;

internal static class ErrorsFormulaExtensions
{
    public static string ToMessageString(this IEnumerable<IParsingException> list, IStringLocalizer localizer)
    {
        var sb = new StringBuilder();
        // Materialized once, so the count checks and the loop do not enumerate the source again.
        var exceptions = list.ToList();
        // For 0 errors there is no title. For exactly 1 the key is FoundErrors, and for 2 or more
        // it is FoundSomeErrors.
        var title = exceptions.Count() switch
        {
            0 => string.Empty,
            > 1 => localizer["FoundSomeErrors"].ToString(),
            _ => localizer["FoundErrors"].ToString()
        };

        if (string.IsNullOrEmpty(title))
        {
            return title;
        }

        sb.AppendLine(title);

        var counter = 1;
        foreach (var item in exceptions)
        {
            var symbolText = string.Format(localizer["Symbol{0}"].ToString(), item.PositionInLine);

            // Rows are numbered only when there are several errors. For example, three errors get
            // the prefixes "1. ", "2. " and "3. ".
            var fullRowText = exceptions.Count() > 1 ? $"{counter}. " : string.Empty;
            switch (item)
            {
                case ExtraneousInputParsingException extraneousInputParsingException:
                {
                    // Each expected token is looked up as a resource key. The set removes
                    // duplicates after translation, so two tokens with the same localized text
                    // appear once, and the rest are joined with ", ".
                    var expectedTokens = extraneousInputParsingException.ExpectedTokens.Select(x => localizer[x].ToString()).ToHashSet();
                    var stringExpectedTokens = expectedTokens.Count == 1 ? expectedTokens.First() : expectedTokens.Aggregate((a, b) => $"{a}, {b}");
                    var text = string.Format(localizer["UnknownChapter{0}"].ToString(), stringExpectedTokens);
                    sb.AppendLine(fullRowText + symbolText + " - " + text);
                    break;
                }
                case MismatchedInputParsingException mismatchedInputParsingException:
                {
                    var expectedTokens = mismatchedInputParsingException.ExpectedTokens.Select(x => localizer[x].ToString()).ToHashSet();
                    var stringExpectedTokens = expectedTokens.Count == 1 ? expectedTokens.First() : expectedTokens.Aggregate((a, b) => $"{a}, {b}");
                    var text = string.Format(localizer["MissingChapter{0}"].ToString(), stringExpectedTokens);
                    sb.AppendLine(fullRowText + symbolText + " - " + text);
                    break;
                }
                // Reports the unrecognized token itself rather than a list of expected tokens.
                case TokenRecognitionException tokenRecognitionException:
                {
                    var text = string.Format(localizer["UnknownChapter{0}"].ToString(), tokenRecognitionException.Token);
                    sb.AppendLine(fullRowText + symbolText + " - " + text);
                    break;
                }
                default:
                    // Any other exception kind falls back to its original message.
                    var unknownText = string.Format(localizer["UnknownException{0}"].ToString(), item.OriginalMessage);
                    sb.AppendLine(fullRowText + symbolText + " - " + unknownText);
                    break;
            }

            counter++;
        }

        return sb.ToString();
    }
}
