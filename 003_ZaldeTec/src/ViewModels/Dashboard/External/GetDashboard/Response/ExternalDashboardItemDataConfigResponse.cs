/*
 * Defines the System.Text.Json shapes that describe an external dashboard item's data
 * configuration: a typed list of data items, filter groups, conditional-format settings and
 * indicator properties. The records hold no logic beyond one null guard; each JSON name and enum
 * format is fixed by attributes, so renaming a property does not change the payload. Enums are
 * written as their names, and some members go through custom converters from the Converters
 * namespace.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

/// <summary>
/// Конфигурация данных внешнего дашборда
/// </summary>
public sealed record ExternalDashboardItemDataConfigResponse
{
    /// <summary>
    /// The enum travels as its member name, not its number, so renaming a member changes the JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalGraphDataConfigSchemaType Type { get; init; }

    [JsonPropertyName("data")]
    public required List<ExternalDashboardItemTypedDataConfigItemResponse> Data
    {
        get => _data;
        // Any null assigned here, including a JSON null for "data", is replaced with an empty
        // list, so Data is never null after construction.
        init => _data = value ?? new List<ExternalDashboardItemTypedDataConfigItemResponse>();
    }

    private List<ExternalDashboardItemTypedDataConfigItemResponse> _data = new List<ExternalDashboardItemTypedDataConfigItemResponse>();
}

/// <summary>
/// Наборы свойств для группы фильтров внешнего дашборда
/// </summary>
public sealed record ExternalDashboardItemDataFilterPropertiesResponse
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("filterCategory")]
    public ExternalFilterCategory? FilterCategory { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("filter_type")]
    public ExternalFilterType? FilterType { get; init; }

    [JsonPropertyName("values")] public List<string>? Values { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("join")]
    public ExternalJoinType? Join { get; init; }

    [JsonPropertyName("id")] public int? Id { get; init; }

    [JsonPropertyName("title")] public string? Title { get; init; }
}

/// <summary>
/// Группа фильтров со свойства внешнего дашборда
/// </summary>
public sealed record ExternalDashboardItemDataFilterResponse
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalTypeDataConfigItemValue Type { get; init; }

    [JsonPropertyName("properties")]
    public ExternalDashboardItemDataFilterPropertiesResponse? Properties { get; set; }
}

/// <summary>
/// Наборы настроек условного форматирования внешнего дашборда
/// </summary>
public sealed record ExternalDashboardItemDataRelatedConditionalFormatResponse
{
    /// <summary>
    /// Never read from or written to JSON.
    /// </summary>
    [JsonIgnore]
    public string? Data { get; init; }

    /// <summary>
    /// The rules' JSON shape is set by the custom converter, not by the rule record's own
    /// attributes.
    /// </summary>
    [JsonConverter(typeof(
        ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters.ExternalDashboardItemConditionalFormatRuleResponseConverter
    ))]
    public List<ExternalDashboardItemConditionalFormatRuleResponse>? Rules { get; init; }

    [JsonConverter(typeof(
        ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters.ExternalDashboardItemConditionalFormatTargetsResponseConverter
    ))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalConditionalFormatTargets? Target { get; init; }
}

/// <summary>
/// Наборы настроек показатели внешнего дашборда
/// </summary>
public sealed record ExternalDashboardItemDataTopPropertiesResponse
{
    /// <summary>
    /// With no JsonPropertyName, this member's JSON name follows the serializer's naming policy.
    /// </summary>
    public int? DashboardItemFieldId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("id")]
    public int? Id { get; init; }

    [JsonPropertyName("formula")]
    public required string Formula { get; init; }

    [JsonPropertyName("isSqlMode")] public bool IsSqlMode { get; init; } = false;

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    [JsonConverter(
        typeof(JsonStringEnumConverter))]
    [JsonPropertyName("type")]
    public ExternalTypePropertiesValue Type { get; init; }

    /// <summary>
    /// Uses a generic custom converter instead of the JsonStringEnumConverter used by the other
    /// enums here.
    /// </summary>
    [JsonConverter(
        typeof(ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters.ExternalDashboardItemUpperCaseEnumResponseConverter<ExternalConfigSortType>)
    )]
    [JsonPropertyName("sort")]
    public ExternalConfigSortType SortType { get; init; }

    [JsonPropertyName("merge_other")] public bool MergeOther { get; init; }

    [JsonPropertyName("other_alias")] public string? OtherAlias { get; init; }

    /// <summary>
    /// Absent in the JSON, this stays 0.
    /// </summary>
    [JsonPropertyName("count")] public int Count { get; init; }
}
