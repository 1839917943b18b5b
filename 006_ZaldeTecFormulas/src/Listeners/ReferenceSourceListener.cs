/*
 * Walks a parse tree and records every refFormula match, keeping its full text, the text of its
 * string child, and its start and inclusive end character offsets. Identical entries collapse into
 * one in the set.
 */
using ZaldeTec.Formulas.BaseParser;

namespace ZaldeTec.Formulas.Listeners
{
    internal sealed class ReferenceSourceListener : FormulaParserBaseListener
    {
        public readonly HashSet<RefTypesInfo> RefTypes = new HashSet<RefTypesInfo>();

        public override void EnterRefFormula(FormulaParser.RefFormulaContext context)
        {
            RefTypes.Add(new RefTypesInfo(context.GetText(), context.@string().GetText(), context.Start.StartIndex,
                context.Stop.StopIndex));
        }

        public record struct RefTypesInfo(string OriginalText, string NameSource, int StartPosition, int EndPosition);
    }
}
