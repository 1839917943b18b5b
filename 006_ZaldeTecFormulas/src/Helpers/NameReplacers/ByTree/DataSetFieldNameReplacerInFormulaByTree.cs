/*
 * Tree-based replacer for dataset field names: each search builds a listener that matches a field
 * only under the dataset name currently stored here.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.Listeners.NameFinders;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;

internal sealed class DataSetFieldNameReplacerInFormulaByTree
    : NameReplacerInFormulaByTreeBase, IDataSetFieldNameReplacer
{
    private String _dataSetName;
    /// <summary>
    /// Имя датасета
    /// </summary>
    public String DatasetName
    {
        get => _dataSetName;
        // A new name affects only searches started afterwards, because the name is read when each
        // listener is created.
        set => _dataSetName = value;
    }


    public DataSetFieldNameReplacerInFormulaByTree(String formula, String dataSetName)
        : base (formula)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace (dataSetName);

        _dataSetName = dataSetName;
    }


    // Создание прослушивателя дерева парсинга для поиска полей датасета
    protected override NameFinderListenerBase CreateParseTreeListenerForFindName(string name)
        => new DataSetFieldNameFinderListener (dataSetFieldName: name, dataSetName: _dataSetName);
}
