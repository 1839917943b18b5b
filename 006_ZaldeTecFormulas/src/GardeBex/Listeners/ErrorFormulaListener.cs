/*
 * Collects ANTLR lexer and parser syntax errors into a list of typed records. Both SyntaxError
 * overloads sort each report into a record type and pass it to AddError. Parser reports are sorted
 * by exception type, and lexer reports by whether the exception is LexerNoViableAltException. The
 * expected tokens and the offending lexer text are read out of ANTLR's message wording. AddError
 * joins neighbouring lexer recognition errors, so Errors keeps reports in arrival order with each
 * run of unrecognised characters collapsed into one.
 */
using Antlr4.Runtime;

using System.Text.RegularExpressions;
using ZaldeTec.Formulas.Listeners;

namespace ZaldeTec.Formulas.GardeBex.Listeners;

#region 实现语法解析错误抑制

/// <summary>
/// ExpectedTokens holds the trimmed entries of the message's expecting list, such as "'+'" and
/// "')'".
/// </summary>
internal sealed record ExtraneousInputParsingException(
    string Token,
    int PositionInLine,
    string OriginalMessage,
    RecognitionException OriginalException,
    ISet<string> ExpectedTokens) : IParsingException, IExpectedTokens;

internal sealed record MismatchedInputParsingException(
    string Token,
    int PositionInLine,
    string OriginalMessage,
    RecognitionException OriginalException,
    ISet<string> ExpectedTokens) : IParsingException, IExpectedTokens;

internal sealed record TokenRecognitionException(
    string Token,
    int TokenLength,
    int PositionInLine,
    string OriginalMessage,
    RecognitionException OriginalException) : IParsingException, ITokenLength;

internal sealed record UnknownRecognitionException(
    string Token,
    int PositionInLine,
    string OriginalMessage,
    RecognitionException OriginalException) : IParsingException;

/// <summary>
/// Implements both the parser listener base and the lexer's int-symbol listener, so one instance
/// can be attached to the lexer and the parser and gather both kinds of error in one list.
/// </summary>
internal sealed class ErrorFormulaListener : BaseErrorListener, IAntlrErrorListener<int>
{
    public List<IParsingException> Errors { get; } = [];

    /// <summary>
    ///  语法异常异常
    /// </summary>
    private IParsingException ParseExtraneousInputParsingException(
        IToken offendingSymbol,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        // The greedy pattern captures everything between the first '{' and the last '}' of a
        // multi-token message such as "expecting {'+', ')'}". With a single expected token there
        // are no braces, so the known prefix is stripped and the remainder becomes the only set
        // entry.
        var match = Regex.Match(msg, @"\{(.+)\}", RegexOptions.IgnoreCase);
        var groups = match.Groups;
        var tokens = match.Success
            ? groups[1].Value
            : msg.Replace($"extraneous input '{offendingSymbol.Text}' expecting ", string.Empty);
        return new ExtraneousInputParsingException(
            offendingSymbol.Text,
            charPositionInLine,
            msg,
            e,
            tokens.Split(',').Select(x => x.Trim()).ToHashSet());
    }

    /// <summary>
    /// 语法不匹配异常
    /// </summary>
    private IParsingException ParseMismatchedInputParsingException(
        IToken offendingSymbol,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        var match = Regex.Match(msg, @"\{(.+)\}", RegexOptions.IgnoreCase);
        var groups = match.Groups;
        var tokens = match.Success
            ? groups[1].Value
            : msg.Replace($"mismatched input '{offendingSymbol.Text}' expecting ", string.Empty);
        return new MismatchedInputParsingException(
            offendingSymbol.Text,
            charPositionInLine,
            msg,
            e,
            tokens.Split(',').Select(static x => x.Trim()).ToHashSet());
    }

    /// <summary>
    /// 标识符词法识别异常
    /// </summary>
    private IParsingException ParseTokenRecognitionException(
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        var match = Regex.Match(msg, @"\'(.+)\'", RegexOptions.IgnoreCase);
        var groups = match.Groups;
        // For a lexer message like "token recognition error at: '#'", group 1 is the quoted text,
        // here "#".
        var token = groups.Count > 0 ? groups[1].Value : string.Empty;
        return new TokenRecognitionException(token, token.Length, charPositionInLine, msg, e);
    }
    private IParsingException ParseParsingException(
        IToken offendingSymbol,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        // A null exception is routed to the extraneous-input parser, which reads the "extraneous
        // input ... expecting" message form.
        return e switch
        {
            null => ParseExtraneousInputParsingException(offendingSymbol, charPositionInLine, msg, e),
            InputMismatchException => ParseMismatchedInputParsingException(offendingSymbol, charPositionInLine, msg, e),
            _ => new UnknownRecognitionException(offendingSymbol.Text, charPositionInLine, msg, e)
        };
    }
    public override void SyntaxError(
        TextWriter output,
        IRecognizer recognizer,
        IToken offendingSymbol,
        int line,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        AddError(ParseParsingException(offendingSymbol, charPositionInLine, msg, e));
    }

    public void SyntaxError(
        TextWriter output,
        IRecognizer recognizer,
        int offendingSymbol,
        int line,
        int charPositionInLine,
        string msg,
        RecognitionException e)
    {
        // Lexer reports carry an int instead of a token, so the offending text comes from the
        // message, and other lexer errors get an empty token.
        IParsingException Error = e switch
        {
            LexerNoViableAltException => ParseTokenRecognitionException(charPositionInLine, msg, e),
            _ => new UnknownRecognitionException(string.Empty, charPositionInLine, msg, e)
        };
        AddError(Error);
    }
    public bool HaveError => Errors is { Count: > 0 };
    private void AddError(IParsingException error)
    {
        IParsingException next = error;
        if (error is TokenRecognitionException errorToken)
        {
            var lastError = Errors.LastOrDefault();
            // Merges when the new error starts at most one column past the previous one's end. For
            // example, a previous "ab" at column 3 reaches 3+2+1=6, so a new "c" at column 5
            // becomes "abc" at column 3.
            if (lastError is TokenRecognitionException lastErrorToken
                && lastErrorToken.PositionInLine + lastErrorToken.Token.Length + 1 >= errorToken.PositionInLine)
            {
                string ErrorToken = lastErrorToken.Token + errorToken.Token;
                next = new TokenRecognitionException(ErrorToken, ErrorToken.Length, lastErrorToken.PositionInLine, $"token recognition error at: '{ErrorToken}'", error.OriginalException);
                // The earlier record is removed so the joined run appears only once.
                Errors.Remove(lastError);
            }
        }
        Errors.Add(next);
    }
}
#endregion
