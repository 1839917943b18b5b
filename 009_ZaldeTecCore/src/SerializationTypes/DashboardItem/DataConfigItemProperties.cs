using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DataConfig;
using ZaldeTec.Core.Interfaces.Formulas.Expression;

namespace ZaldeTec.Core.SerializationTypes.DashboardItem;

/// <summary>
/// The properties of one data-config item (field, formula, filter, sort or top-N). Stored as JSON,
/// so the property names are the stored names. Members that do not apply to an item's kind stay
/// null.
/// </summary>
public sealed class DataConfigItemProperties : IDataConfigItemProperties, ICloneable<DataConfigItemProperties>
{
    public int Id { get; set; }
    public string Title { get; set; }
    public bool? Enabled { get; set; }
    public string Formula { get; set; }
    public bool? IsSqlMode { get; set; }
    public string OriginalFormula { get; set; }
    public int[] FieldIds { get; set; }

    /// <summary>
    /// The parsed parts of Formula, for the back end only: rebuilt from the formula, never
    /// stored or sent (its items are interfaces JSON cannot read back).
    /// </summary>
    [JsonIgnore]
    public List<IBaseExpressionProperties> FormulaExpressionPropertiesList { get; set; }

    public List<string> Values { get; set; }
    public FilterType? FilterType { get; set; }
    public JoinType? Join { get; set; }
    public bool? IsDeleted { get; set; }
    public ConfigSortType? SortType { get; set; }
    public ConfigValueType? Type { get; set; }
    public RowOrColumnType? ApplyFor { get; set; }
    public bool? IsPlusMinus { get; set; }

    /// <summary>
    /// For a heat-map sort: the axis it applies to.
    /// </summary>
    public SortAxis? Axis { get; set; }

    public string Key { get; set; }

    /// <summary>
    /// For a pivot sort: the path of column values the sort applies to.
    /// </summary>
    public List<string> SortingColumnStack { get; set; }

    /// <summary>
    /// The title given by the user, kept for formatting when Title is rewritten.
    /// </summary>
    public string FormatName { get; set; }
    public int? Count { get; set; }
    public bool? MergeOther { get; set; }
    public string OtherAlias { get; set; }

    /// <summary>
    /// Data type of the field the item refers to.
    /// </summary>
    public DataSetFieldDataType? DataType { get; set; }

    /// <summary>
    /// For a filter: whether the not-null switch is on.
    /// </summary>
    public bool? NotNullSwitch { get; set; }

    /// <summary>
    /// For a filter: where it was set (dashboard item, filter panel, ...).
    /// </summary>
    public FilterCategory? FilterCategory { get; set; }

    /// <summary>
    /// True when Title was generated from the formula's hash rather than given.
    /// </summary>
    public bool IsHashCodeTitle { get; set; }

    /// <summary>
    /// Keeps a pivot-table row or column field from being cast to string in the query.
    /// </summary>
    public bool SkipPivotTableCategoryStringCast { get; set; }

    /// <summary>
    /// A copy whose arrays and lists are new; the expression parts are deep-copied too.
    /// </summary>
    public DataConfigItemProperties DeepCopy()
    {
        var copy = (DataConfigItemProperties)MemberwiseClone();
        copy.FieldIds = FieldIds?.ToArray();
        copy.Values = Values?.ToList();
        copy.SortingColumnStack = SortingColumnStack?.ToList();
        copy.FormulaExpressionPropertiesList = FormulaExpressionPropertiesList?.Select(p => p?.DeepCopy()).ToList();
        return copy;
    }
}
