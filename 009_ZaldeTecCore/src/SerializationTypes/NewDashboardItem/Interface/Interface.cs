/*
 * JSON contracts for the new dashboard item data configuration. Small interfaces hold the item
 * type, property type, id and title, and the larger ones combine them: ISortProperties adds a sort
 * type and IBaseDataConfigItemProperties' field id, IDataTopN adds top-N fields, and
 * IPivotSortSettings adds the axis, a cell key and a column stack. IDataFilter covers filter
 * category, type, values and join, and IExtraHints maps string keys to TypeProperties.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;

public interface ITypeDataConfigItem
{
    /// <summary>
    /// JsonStringEnumConverter writes the value as its member name, for example "sort", instead of
    /// a number.
    /// </summary>
    [JsonPropertyName("type"), JsonConverter(typeof(JsonStringEnumConverter))]
    TypeDataConfigItemValue Type { get; set; }
}

public interface ITypeProperties
{
    /// <summary>
    /// Also serialized as "type", but without a converter here, so whether it appears as a name or
    /// a number depends on the serializer options.
    /// </summary>
    [JsonPropertyName("type")]
    TypePropertiesValue Type { get; set; }
}

public interface IIdProperty
{
    int? Id { get; set; }
}

public interface ITitle
{
    string Title { get; set; }
}

public interface ISortProperties : ITypeProperties, IBaseDataConfigItemProperties
{
    /// <summary>
    /// Способ сортировки
    /// </summary>
    ConfigSortType SortType { get; set; }
}

public interface IDataFilter
{
    /// <summary>
    /// Для фильтров
    /// </summary>
    FilterCategory? FilterCategory { get; set; }
    FilterType? FilterType { get; set; }
    List<string>? Values { get; set; }

    /// <summary>
    /// Объединение с другими FilterItem
    /// </summary>
    JoinType? Join { get; set; }
}

/// <summary>
/// Restates ITypeProperties and IBaseDataConfigItemProperties, which ISortProperties already
/// includes; this adds nothing to the members.
/// </summary>
public interface IDataTopN
    : ISortProperties,
        ITypeProperties,
        IBaseDataConfigItemProperties
{
    /// <summary>
    /// Для Top N
    /// </summary>
    bool MergeOther { get; set; }
    string OtherAlias { get; set; }
    int Count { get; set; }
}

public interface IPivotSortSettings : ISortProperties, ITypeProperties, IBaseDataConfigItemProperties
{
    /// <summary>
    /// Сортировка осей
    /// </summary>
    RowOrColumnType ApplyFor { get; set; }
    /// <summary>
    /// Сортировка фактов по ячейке
    /// </summary>
    string Key { get; set; }
    /// <summary>
    /// Nullable, so it can be absent from the JSON.
    /// </summary>
    List<string>? SortingColumnStack { get; set; }
}

public interface IExtraHints
{
    List<string> CurrentKeys { get; set; }
    /// <summary>
    /// Nullable map from a key to its TypeProperties; CurrentKeys is a separate, non-nullable list.
    /// </summary>
    Dictionary<string, TypeProperties>? ExtraHintsValue { get; set; }
} 
