using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex;

/// <summary>
/// Шаблон замены имен полей датасета в формулах посредством регулярных выражений
/// </summary>
internal class DataSetFieldNameReplacerInFormulaByRegex
    : NameReplacerInFormulaByRegexBase, IDataSetFieldNameReplacer
{
    /// <summary>
    /// Имя датасета
    /// </summary>
    protected String _dataSetName;

    /// <summary>
    /// Имя датасета
    /// </summary>
    public String DatasetName
    {
        get => _dataSetName;
        set => _dataSetName = value;
    }


    /// <summary>
    /// Конструктор шаблона замены имен полей датасета в формулах посредством регулярных выражений
    /// </summary>
    /// <param name="formula">Содержимое формулы</param>
    /// <param name="dataSetName">Имя датасета</param>
    public DataSetFieldNameReplacerInFormulaByRegex(String formula, String dataSetName)
        : base (formula)
    {
        // The DatasetName setter does not repeat this check.
        ArgumentException.ThrowIfNullOrWhiteSpace (dataSetName);

        _dataSetName = dataSetName;
    }

    /// <summary>
    /// Both names are escaped, so regex metacharacters in them match literally. The lookbehind
    /// requires the quoted dataset name and optional whitespace but does not consume them: for
    /// dataset Sales and field Total, the pattern matches only "[Total]" in "'Sales' [Total]".
    /// </summary>
    protected override String CreateRegexForFindName(String name)
        => $"(?<='{Regex.Escape (_dataSetName)}'\\s*)\\[{Regex.Escape (name)}\\]";
    
    
    /// <summary>
    /// The match includes the brackets, so the replacement puts them back around the new name.
    /// </summary>
    protected override String CreateReplacementValue(String name)
        => $"[{name}]";
}
