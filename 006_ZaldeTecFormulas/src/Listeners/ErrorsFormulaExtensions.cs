/*
 * Turns a list of parsing exceptions into one localized, multi-line message. The message starts
 * with a header chosen by the error count, followed by one line per error giving its position and
 * a description picked by exception kind. All wording comes from localizer keys, so the final text
 * depends on the resources behind the supplied localizer.
 */
using System.Text;
using Microsoft.Extensions.Localization;
using ZaldeTec.Formulas.GardeBex.Listeners;

namespace ZaldeTec.Formulas.Listeners
{
    internal static class ErrorsFormulaExtensions
    {
        public static string ToMessageString(this IEnumerable<IParsingException> list, IStringLocalizer localizer)
        {
            StringBuilder astError = new StringBuilder();
            // The list is materialised once because it is counted several times and then
            // enumerated again below.
            var astErrorList = list.ToList();
            string header = astErrorList.Count() switch
            {
                1 => localizer["FoundErrors"].ToString(),
                > 1 => localizer["FoundSomeErrors"].ToString(),
                _ => string.Empty
            };
            // An empty list gets no header, so the method returns an empty string rather than a
            // bare heading.
            if (string.IsNullOrEmpty(header))
                return header;

            astError.AppendLine(header);
            var i = 1;
            foreach (var t in astErrorList)
            {
                string symbol = string.Format(localizer["Symbol{0}"].ToString(), t.PositionInLine);
                string error;
                // Numbering appears only when there are several errors: three errors give lines
                // prefixed "1. ", "2. " and "3. ", while a single error line has no prefix.
                string numberInlist = astErrorList.Count() > 1 ? $"{i}. " : string.Empty;
                switch (t)
                {
                    case ExtraneousInputParsingException e:
                        {
                            // Each expected token name is localized before being put into the set,
                            // so two tokens that map to the same text are shown once; the
                            // remaining names are joined with ", ".
                            var contextList = e.ExpectedTokens.Select(x => localizer[x].ToString())
                                .ToHashSet();
                            var context = contextList.Count == 1
                                ? contextList.First()
                                : contextList.Aggregate((a, b) => a + ", " + b);
                            error = string.Format(localizer["UnknownChapter{0}"].ToString(), context);
                            astError.AppendLine(numberInlist + symbol + " - " + error);
                            break;
                        }
                    case MismatchedInputParsingException e:
                        {
                            var contextList = e.ExpectedTokens.Select(x => localizer[x].ToString())
                                .ToHashSet();
                            var context = contextList.Count == 1
                                ? contextList.First()
                                : contextList.Aggregate((a, b) => a + ", " + b);
                            error = string.Format(localizer["MissingChapter{0}"].ToString(), context);
                            astError.AppendLine(numberInlist + symbol + " - " + error);
                            break;
                        }
                    // Unlike the two cases above, this line shows the offending token itself, not
                    // the tokens that were expected.
                    case TokenRecognitionException e:
                        {
                            error = string.Format(localizer["UnknownChapter{0}"].ToString(), e.Token);
                            astError.AppendLine(numberInlist + symbol + " - " + error);
                            break;
                        }
                    // Any other exception kind falls back to its original message.
                    default:
                        {
                            astError.AppendLine(numberInlist + symbol + " - " + string.Format(localizer[
                                "UnknownException{0}"].ToString(), t.OriginalMessage));
                            break;
                        }
                }

                i++;
            }

            return astError.ToString();
        }
    }
}
