/*
 * Exposes a parsing error's token text, its position within the line, the message and the Antlr4
 * RecognitionException behind it.
 */
using Antlr4.Runtime;
namespace ZaldeTec.Formulas.Listeners {
    internal interface IParsingException
    {
        string Token { get; }
        int PositionInLine { get; }
        string OriginalMessage { get; }

        RecognitionException OriginalException { get; }
    }
}
