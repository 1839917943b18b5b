/*
 * Parse-tree listener that records start indexes of a name in formula references, variable
 * constants and texts, and the dataset or field parts of simple entities. Flags in the type name
 * choose which contexts count, and repeated indexes collapse in the base class's set.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Listeners.NameFinders;

/// <summary>
/// Прослушиватель поиска начальных индексов имени полей датасетов и имен переменных и формул и имени самого датасета
/// </summary>
internal sealed class NameFinderListener
    : NameFinderListenerBase
{
    private readonly TypeNameInFormula _typeName;


    public NameFinderListener(String nameForFind, TypeNameInFormula typeName)
        : base (nameForFind)
    {
        _typeName = typeName;
    }


    public override void EnterRefFormula(FormulaParser.RefFormulaContext context)
    {
        if (_typeName.HasFlag (TypeNameInFormula.Formula) &&
            context.@string ().GetText () == _nameForFind)
        {
            _startIndexesForName!.Add (context.@string ().Start.StartIndex);
        }
    }


    public override void EnterVariableConstant(FormulaParser.VariableConstantContext context)
    {
        if (_typeName.HasFlag (TypeNameInFormula.Variable))
        {
            String variableDefinitionText = context.GetText ();
            // The whole context text is compared after dropping three leading characters and the
            // last one; for text of length 10 that is Substring(3, 6), covering positions 3 to 8.
            if (variableDefinitionText.Substring (3, variableDefinitionText.Length - 1 - 3) == _nameForFind)
            {
                // Adding 3 moves the index past those same leading characters, onto the first
                // character of the name.
                _startIndexesForName!.Add (context.Start.StartIndex + 3);
            }
        }
    }


    public override void EnterVariableText(FormulaParser.VariableTextContext context)
    {
        if (_typeName.HasFlag (TypeNameInFormula.Variable))
        {
            String variableDefinitionText = context.GetText ();
            // Same scheme as the constant case, with two leading characters dropped and the index
            // shifted by 2.
            if (variableDefinitionText.Substring (2, variableDefinitionText.Length - 1 - 2) == _nameForFind)
            {
                _startIndexesForName!.Add (context.Start.StartIndex + 2);
            }
        }
    }


    /// <summary>
    /// The dataset and field checks are independent, so one entity adds two indexes when both flags
    /// are set and both parts equal the name.
    /// </summary>
    public override void EnterSimpleEntity(FormulaParser.SimpleEntityContext context)
    {
        if (_typeName.HasFlag (TypeNameInFormula.DataSet) &&
            context.dataSetName.GetText () == _nameForFind)
        {
            _startIndexesForName!.Add (context.dataSetName.Start.StartIndex);
        }

        if (_typeName.HasFlag (TypeNameInFormula.Field) &&
            context.fieldName.GetText () == _nameForFind)
        {
            _startIndexesForName!.Add (context.fieldName.Start.StartIndex);
        }
    }
}
