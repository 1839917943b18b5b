/*
 * A mutable record describing one formula: its list of expression property records, filter groups,
 * an optional grouping map, referenced dataset and field ids, the formula type and an optional
 * sort weight.
 */
using System.Collections.Generic;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.GardeBex;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.Formulas;

public sealed record FormulaItem
{
    /// <summary>
    /// Defaults to 0 when never assigned.
    /// </summary>
    public ulong UIds { get; set; } = 0;
    /// <summary>
    /// Has no initializer, so it stays null until set.
    /// </summary>
    public List<IBaseExpressionProperties> FormulaItemValue { get; set; }
    public bool IgnoreMainQuery { get; set; }
    public List<DataFilterGroup> DataFilterGroups { get; set; }
    /// <summary>
    /// Nullable, unlike DataFilterGroups.
    /// </summary>
    public List<DataFilterGroup>? RlsDataFilterGroups { get; set; }
    public Dictionary<int, string>? GroupByIdArray { get; set; }
    public FieldUsedInGardeBex? FieldUsedInGardeBex { get; set; }
    public TypeFormulas TypeFormula { get; set; }
    public SortWeight? SortWeight { get; set; }
}

/// <param name="DataSortWeightField">Полей с типом Date, DateTime</param>
public sealed record SortWeight(ConfigSortType SortType, DataSetFieldDTO DataSortWeightField);

/// <summary>
/// Both id sets are null until assigned.
/// </summary>
public sealed record FieldUsedInGardeBex()
{
    /// <summary>
    /// идентификаторы наборов данных
    /// </summary>
    public IEnumerable<int>? DataSetIds { get; set; }
    /// <summary>
    /// идентификаторы полей
    /// </summary>
    public IEnumerable<int>? FieldIds { get; set; }
}
