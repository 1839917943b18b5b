/*
 * Parse-tree listener that records where a given field name appears under a given dataset name.
 */
using ZaldeTec.Formulas.GardeBex.BaseParser;

namespace ZaldeTec.Formulas.Listeners.NameFinders;

/// <summary>
/// Прослушиватель поиска начальных индексов имени поля датасетов
/// </summary>
internal sealed class DataSetFieldNameFinderListener
    : NameFinderListenerBase
{
    private readonly String _dataSetName;


    public DataSetFieldNameFinderListener(String dataSetFieldName, String dataSetName)
        : base (nameForFind: dataSetFieldName)
    {
        _dataSetName = dataSetName;
    }


    public override void EnterSimpleEntity(
        FormulaParser.SimpleEntityContext context)
    {
        // Both texts must match exactly. The recorded index is the start of the field token, so a
        // replacement changes only the field part.
        if (context.dataSetName.GetText () == _dataSetName &&
            context.fieldName.GetText () == _nameForFind)
        {
            _startIndexesForName!.Add (context.fieldName.Start.StartIndex);
        }
    }
}
