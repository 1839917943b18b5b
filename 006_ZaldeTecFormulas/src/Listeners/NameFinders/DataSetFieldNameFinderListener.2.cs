/*
 * Parse-tree listener that records the start offset of each field-name token in an entity
 * reference naming both the given data set and the given field. The offsets accumulate in the list
 * held by the base class.
 */
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Listeners.NameFinders;

internal sealed class DataSetFieldNameFinderListener(string dataSetFieldName, string dataSetName) : NameFinderListenerBase(dataSetFieldName)
{
    private readonly string _dataSetName = dataSetName;

    public override void EnterSimpleEntity(FormulaParser.SimpleEntityContext context)
    {
        if (context.dataSetName.GetText() == _dataSetName && context.fieldName.GetText() == _nameForFind)
        {
            // Only the field token's start offset is recorded, not the data set's.
            _startIndexesForName.Add(context.fieldName.Start.StartIndex);
        }
    }
}
