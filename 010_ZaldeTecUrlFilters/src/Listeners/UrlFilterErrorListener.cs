/*
 * Turns ANTLR syntax errors into exceptions, so a bad filter stops at the first error instead of
 * being reported and recovered from. The overload with an int offending symbol serves lexers and
 * throws TokenizerException. The overload with a token serves parsers and throws ParserException.
 */
using Antlr4.Runtime;
using ZaldeTec.UrlFilters.Exceptions;

namespace ZaldeTec.UrlFilters.Listeners;

public class UrlFilterErrorListener : 
    IAntlrErrorListener<int>,
    IAntlrErrorListener<IToken>
{
    public void SyntaxError(TextWriter output, IRecognizer recognizer, int offendingSymbol, int line, int charPositionInLine, string msg,
        RecognitionException e)
    {
        throw new TokenizerException(e.ToString());
    }

    public void SyntaxError(TextWriter output, IRecognizer recognizer, IToken offendingSymbol, int line, int charPositionInLine, string msg,
        RecognitionException e)
    {
        throw new ParserException(e.ToString());
    }
}
