/*
 * Parse-tree listener that collects start offsets of a name inside formula text. It checks only
 * the kinds of reference enabled in a flag set: formula references, variables in two syntaxes,
 * data set names and field names. Each enter method compares the token text with the sought name
 * and records the offset of the name itself, past any surrounding delimiters.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Listeners.NameFinders;

internal sealed class NameFinderListener : NameFinderListenerBase
{
    private readonly TypeNameInFormula _typeName;

    public NameFinderListener(string nameForFind, TypeNameInFormula typeName)
        : base(nameForFind)
    {
        _typeName = typeName;
    }

    public override void EnterRefFormula(FormulaParser.RefFormulaContext context)
    {
        if (_typeName.HasFlag(TypeNameInFormula.Formula) && context.@string().GetText() == _nameForFind)
        {
            _startIndexesForName.Add(context.@string().Start.StartIndex);
        }
    }

    public override void EnterVariableConstant(FormulaParser.VariableConstantContext context)
    {
        if (_typeName.HasFlag(TypeNameInFormula.Variable))
        {
            var text = context.GetText();
            // The first three characters of the token are treated as the opening delimiter and the
            // last character as the closing brace. The text between them is compared, and its
            // offset is the token start plus three.
            var startIndex = 3;
            var endIndex = "}".Length;
            if (text.Substring(startIndex, text.Length - endIndex - startIndex) == _nameForFind)
            {
                _startIndexesForName.Add(context.Start.StartIndex + startIndex);
            }
        }
    }
    public override void EnterVariableText(FormulaParser.VariableTextContext context)
    {
        if (_typeName.HasFlag(TypeNameInFormula.Variable))
        {
            var text = context.GetText();
            // For text variables the prefix is the two characters "@{", so "@{Rate}" yields "Rate"
            // at the token start plus 2.
            var startIndex = "@{".Length;
            var endIndex = "}".Length;
            if (text.Substring(startIndex, text.Length - endIndex - startIndex) == _nameForFind)
            {
                _startIndexesForName.Add(context.Start.StartIndex + startIndex);
            }
        }
    }

    public override void EnterSimpleEntity(FormulaParser.SimpleEntityContext context)
    {
        if (_typeName.HasFlag(TypeNameInFormula.DataSet) && context.dataSetName.GetText() == _nameForFind)
        {
            _startIndexesForName.Add(context.dataSetName.Start.StartIndex);
        }

        // The two checks are independent, so with both flags set, an entity whose data set and
        // field share the sought name contributes two offsets.
        if (_typeName.HasFlag(TypeNameInFormula.Field) && context.fieldName.GetText() == _nameForFind)
        {
            _startIndexesForName.Add(context.fieldName.Start.StartIndex);
        }
    }
}
