/*
 * Collects variable references from a parse tree as the walker enters the constant-variable and
 * text-variable rules. Each entry records the text, a name derived from it, inclusive character
 * offsets and the kind. References nested anywhere inside a filter with include values are
 * skipped, and an optional kind limits collection to one of the two rules.
 */
using Antlr4.Runtime;
using ZaldeTec.Formulas.BaseParser;
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;

namespace ZaldeTec.Formulas.Listeners
{
    public sealed class VariableReferenceListener : FormulaParserBaseListener
    {
        public readonly HashSet<RefTypesInfo> RefTypes = new HashSet<RefTypesInfo>();

        public VariableReferenceListener(VariableType? selectedType = null)
        {
            SelectedType = selectedType;
        }

        /// <summary>
        /// Checks every ancestor up to the root, so nesting at any depth inside the filter counts,
        /// not only a direct parent.
        /// </summary>
        private bool IsInSetAnalysis(RuleContext context)
        {
            for (RuleContext p = context.Parent; p != null; p = p.Parent)
            {
                if (p is FormulaParser.FilterWithIncludeValuesContext)
                    return true;
            }
            return false;
        }

        public VariableType? SelectedType { get; }

        public override void EnterVariableConstant(FormulaParser.VariableConstantContext context)
        {
            // With no SelectedType both kinds are recorded; with VariableText selected, this rule
            // adds nothing.
            if (!IsInSetAnalysis(context) && (!SelectedType.HasValue || SelectedType == VariableType.VariableConstant))
                RefTypes.Add(new RefTypesInfo(context.GetText(), context.GetText().GetNameVariable(),
                        context.Start.StartIndex, context.Stop.StopIndex,
                        VariableType.VariableConstant));
        }

        public override void EnterVariableText(FormulaParser.VariableTextContext context)
        {
            if (!IsInSetAnalysis(context) && (!SelectedType.HasValue || SelectedType == VariableType.VariableText))
                RefTypes.Add(new RefTypesInfo(context.GetText(), context.GetText().GetNameVariable(), context.Start.StartIndex,
                        context.Stop.StopIndex,
                        VariableType.VariableText));
        }

        /// <summary>
        /// Because of value equality, the set keeps one entry per distinct combination of text,
        /// offsets and kind, so the same variable at two positions yields two entries.
        /// </summary>
        public record struct RefTypesInfo(string OriginalText, string NameSource, int StartPosition, int EndPosition,
            VariableType VariableType);

        public enum VariableType
        {
            VariableConstant,
            VariableText
        }
    }
}
