/*
 * Collects ANTLR lexer and parser syntax errors as typed parsing exceptions in a list instead of
 * writing them to the output. Parser errors arrive through the token overload and are sorted by
 * their recognition exception: null becomes extraneous input, InputMismatchException becomes
 * mismatched input, and anything else is unknown. Lexer errors arrive through the int overload,
 * where only no-viable-alternative errors become token recognition errors. AddError joins adjacent
 * token recognition errors so that a run of unrecognized characters is reported as one token.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Antlr4.Runtime;
using ZaldeTec.Formulas.GardeBex.Contexts;

namespace ZaldeTec.Formulas.GardeBex.Listeners;

internal sealed class ErrorFormulaListener : BaseErrorListener, IAntlrErrorListener<int>
{
    public List<IParsingException> Errors { get; } = new();

    /* unknown/unexpected token */
    private IParsingException ParseExtraneousInputParsingException(IToken offendingSymbol, int charPositionInLine, string msg, RecognitionException e)
    {
        // When the message lists several expected tokens in braces, such as "expecting {'+',
        // '-'}", group 1 yields "'+', '-'", which is split and trimmed into a set of two.
        // Otherwise the fixed message prefix is stripped.
        var match = Regex.Match(msg, @"\{(.+)\}", RegexOptions.IgnoreCase);
        var expectedTokens = match.Groups.Count > 1 ? match.Groups[1].Value : msg
            .Replace($"extraneous input '{offendingSymbol.Text}' expecting ", string.Empty);
        return new ExtraneousInputParsingException(offendingSymbol.Text, charPositionInLine,  msg, e, expectedTokens
            .Split(',').Select(x => x.Trim()).ToHashSet());
    }
    
    /* token mismatch */
    private IParsingException ParseMismatchedInputParsingException(IToken offendingSymbol, int charPositionInLine, string msg, RecognitionException e)
    {
        var match = Regex.Match(msg, @"\{(.+)\}", RegexOptions.IgnoreCase);
        var expectedTokens = match.Groups.Count > 1 ? match.Groups[1].Value : msg
            .Replace($"mismatched input '{offendingSymbol.Text}' expecting ", string.Empty);
        return new MismatchedInputParsingException(offendingSymbol.Text, charPositionInLine, msg, e, expectedTokens
            .Split(',').Select(x => x.Trim()).ToHashSet());
    }

    /* token not completing */
    private IParsingException ParseTokenRecognitionException(int charPositionInLine, string msg, RecognitionException e)
    {
        // The greedy pattern captures everything from the first quote to the last, which is the
        // unrecognized text in the message.
        var match = Regex.Match(msg, @"\'(.+)\'", RegexOptions.IgnoreCase);
        var text = match.Groups.Count > 0 ? match.Groups[1].Value : string.Empty;
        return new TokenRecognitionException(text, text.Length, charPositionInLine, msg, e);
    }
    
    private IParsingException ParseParsingException(IToken offendingSymbol, int charPositionInLine, string msg, RecognitionException e)
    {
        return e switch
        {
            null => ParseExtraneousInputParsingException(offendingSymbol, charPositionInLine, msg, e),
            InputMismatchException => ParseMismatchedInputParsingException(offendingSymbol, charPositionInLine, msg, e),
            _ => new UnknownRecognitionException(offendingSymbol.Text, charPositionInLine, msg, e)
        };
    }
    
    public override void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line,
       int charPositionInLine, string msg, RecognitionException e)
    {
        AddError(ParseParsingException(offendingSymbol, charPositionInLine, msg, e));
    }

    public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine,
        string msg, RecognitionException e)
    {
        // Lexer errors other than no-viable-alternative carry no token text, so they are recorded
        // with an empty token.
        IParsingException error = e is LexerNoViableAltException ? ParseTokenRecognitionException(charPositionInLine, msg, e) : new UnknownRecognitionException(string.Empty, charPositionInLine, msg, e);
        AddError(error);
    }
    
    public bool HaveError => Errors?.Count > 0;
    
    private void AddError(IParsingException error)
    {
        var tempError = error;
        if (error is TokenRecognitionException)
        {
            var lastError = Errors.LastOrDefault();
            // Two errors are merged when the new one starts within one character of the previous
            // one's end. For example, "@" at position 3 and "#" at position 5 give 3 + 1 + 1 >= 5,
            // so they become "@#" at position 3 with a rebuilt message.
            if (lastError is TokenRecognitionException exception && exception.PositionInLine + exception.Token.Length + 1 >= tempError.PositionInLine)
            {
                var token = exception.Token + tempError.Token;
                tempError = new TokenRecognitionException(token, token.Length, exception.PositionInLine, $"token recognition error at: '{token}'", error.OriginalException);
                Errors.Remove(exception);
            }
        }
        // The stored error, merged or not, is always appended last, so the next lexer error is
        // compared with it.
        Errors.Add(tempError);
    }
}
