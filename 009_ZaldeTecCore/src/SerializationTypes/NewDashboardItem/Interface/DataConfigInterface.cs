using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

/// <summary>
/// Every member is nullable, including the Values list, so a filter may leave any of them unset.
/// </summary>
public interface IDataFilter
{
    /// <summary>
    /// тип категорий filter
    /// </summary>
    FilterCategory? FilterCategory { get; set; }

    FilterType? FilterType { get; set; }

    List<string>? Values { get; set; }

    /// <summary>
    /// тип сопряжения
    /// </summary>
    JoinType? Join { get; set; }
}

/// <summary>
/// Type takes TypePropertiesValue, so a sort or top-N can target either a reference field or a
/// formula.
/// </summary>
public interface ITypeProperties
{
    /// <summary>
    /// тип
    /// </summary>
    [JsonPropertyName("type")]
    TypePropertiesValue Type { get; set; }
}

public interface ISortProperties : ITypeProperties, IBaseDataConfigItemProperties
{
    ConfigSortType SortType { get; set; }
}

/// <summary>
/// Redeclares MergeOther, OtherAlias and Count instead of extending ITopNDataConfigItemProperties,
/// so the two top-N contracts are not interchangeable.
/// </summary>
public interface IDataTopN: ISortProperties, ITypeProperties, IBaseDataConfigItemProperties
{
    /// <summary>
    /// считать остальное
    /// </summary>
    bool MergeOther { get; set; }

    /// <summary>
    /// Значение считать остальное
    /// </summary>
    string OtherAlias { get; set; }

    int Count { get; set; }
}

/// <summary>
/// Nullable here, unlike IDimensionExpression.Id.
/// </summary>
public interface IIdProperty
{
    int? Id { get; set; }
}

public interface ITitle
{
    string Title { get; set; }
}

/// <summary>
/// Unlike ITypeProperties.Type, this Type carries JsonStringEnumConverter, so it is written by
/// member name, such as "filter", "sort" or "top".
/// </summary>
public interface ITypeDataConfigItem
{
    /// <summary>
    /// тип DataConfigItem
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    TypeDataConfigItemValue Type { get; set; }
}

/// <summary>
/// The heat map sort picks the x or y axis instead of a row or column.
/// </summary>
public interface IHeatMapSortSettings : ISortProperties, ITypeProperties, IBaseDataConfigItemProperties
{
    SortAxis ApplyForAxis { get; set; }
}

/// <summary>
/// The pivot sort targets a row or a column, named by Key, and keeps a stack of column keys.
/// </summary>
public interface IPivotSortSettings : ISortProperties, ITypeProperties, IBaseDataConfigItemProperties
{
    RowOrColumnType ApplyFor { get; set; }
    /// <summary>
    /// Значение Алиас колонки или строки относительно которой происходит изменение сортировки
    /// </summary>
    string Key { get; set; }
    /// <summary>
    /// Текущий стэк ключей для сортировки строк в колонках
    /// </summary>
    List<string> SortingColumnStack { get; set; }
}

/// <summary>
/// ExtraHintsValue is keyed by string, which lets the type properties be looked up per key.
/// </summary>
public interface IExtraHints
{
    /// <summary>
    /// Текущие значения ключей
    /// </summary>
    List<string> CurrentKeys { get; set; }

    /// <summary>
    /// Данные ключей (extra_hints)
    /// </summary>
    Dictionary<string, TypeProperties> ExtraHintsValue { get; set; }
}
