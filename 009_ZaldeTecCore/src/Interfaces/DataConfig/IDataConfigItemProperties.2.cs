/*
 * Flat property set for one data config item: identity and title, formula text with its SQL-mode
 * flag, original formula, field ids and parsed expression list, then sort, filter, join, value
 * type, axis, top-N and deleted settings. Most flags and enums are nullable, so an unset value
 * stays distinct from false or the first enum member. The generic IDataConfigProperties and
 * IDataConfigSettings interfaces carry an object of this kind as Properties or Settings.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.Interfaces.DataConfig;

/// <summary>
/// Базовый интерфейс для конфигурации элементов данных 
/// </summary>
public interface IDataConfigItemProperties
{
    public int Id { get; set; }
    public string Title { get; set; }
    public bool? Enabled { get; set; }
    public string Formula { get; set; }
    public bool? IsSqlMode { get; set; }
    public string OriginalFormula { get; set; }
    public int[] FieldIds { get; set; }
    /// <summary>
    /// Parsed expressions for Formula, typed as the base interface; each element can be deep-copied
    /// through ICloneable.
    /// </summary>
    public List<IBaseExpressionProperties> FormulaExpressionPropertiesList { get; set; }
    public ConfigSortType? SortType { get; set; }
    public List<string> Values { get; set; }
    public FilterType? FilterType { get; set; }
    public JoinType? Join { get; set; }
    public bool? IsDeleted { get; set; }
    public ConfigValueType? Type { get; set; }
    public RowOrColumnType? ApplyFor { get; set; }
    public bool? IsPlusMinus { get; set; }
    public string Key { get; set; }

    /// <summary>
    /// Count, MergeOther and OtherAlias match ITopNDataConfigItemProperties, but they are nullable
    /// here.
    /// </summary>
    public int? Count { get; set; }

    public bool? MergeOther { get; set; }
    public string? OtherAlias { get; set; }
}
