/*
 * ANTLR parse-tree listener that records references while a formula tree is walked. Every
 * ref-formula node is recorded. Variable-text and variable-constant nodes are recorded only when
 * their kind is set in the constructor flags and they lie outside any filter-with-include-values
 * subtree. Each hit keeps its source text, a name with a suffix and inclusive start/stop character
 * indexes, and the set collapses identical records.
 */
using ZaldeTec.Core.Infrastructure.Helpers.Formulas;
using ZaldeTec.Formulas.GardeBex.BaseParser;
using Antlr4.Runtime;

namespace ZaldeTec.Formulas.GardeBex.Listeners;

internal sealed class ReferenceSourceListener : FormulaParserBaseListener
{
    public readonly HashSet<RefTypesInfo> RefTypes = [];
    public ReferenceSourceListener(VariableType selectedType) => SelectedType = selectedType;

    /// <summary>
    /// Ref formulas are recorded whatever SelectedType holds and even inside filter subtrees.
    /// </summary>
    public override void EnterRefFormula(FormulaParser.RefFormulaContext context) => RefTypes.Add(new RefTypesInfo(context.GetText(), context.@string().GetText() + "_public_formula", context.Start.StartIndex, context.Stop.StopIndex));

    public VariableType SelectedType { get; }

    public override void EnterVariableText(FormulaParser.VariableTextContext context)
    {
        if (IsInSetAnalysis(context) || !SelectedType.HasFlag(VariableType.VariableText))
        {
            return;
        }

        RefTypes.Add(new RefTypesInfo(context.GetText(), VariableHelper.GetNameVariable(context.GetText()) + "_variable", context.Start.StartIndex, context.Stop.StopIndex));
    }

    public override void EnterVariableConstant(FormulaParser.VariableConstantContext context)
    {
        if (IsInSetAnalysis(context) || !SelectedType.HasFlag(VariableType.VariableConstant))
        {
            return;
        }

        RefTypes.Add(new RefTypesInfo(context.GetText(), VariableHelper.GetNameVariable(context.GetText()) + "_variable", context.Start.StartIndex, context.Stop.StopIndex));
    }

    /// <summary>
    /// Climbs every ancestor of the context, not just the direct parent.
    /// </summary>
    private bool IsInSetAnalysis(RuleContext context)
    {
        var parent = context.Parent;
        while (parent is not null)
        {
            if (parent is FormulaParser.FilterWithIncludeValuesContext)
            {
                return true;
            }

            parent = parent.Parent;
        }

        return false;
    }

    /// <summary>
    /// The flags combine. For example, VariableConstant | VariableText (0b11) enables both kinds of
    /// variable.
    /// </summary>
    [Flags]
    public enum VariableType
    {
        VariableConstant = 0b1,
        VariableText = 0b10
    }

    public record struct RefTypesInfo(
        string OriginalText,
        string NameSource,
        int StartPosition,
        int EndPosition);
}
