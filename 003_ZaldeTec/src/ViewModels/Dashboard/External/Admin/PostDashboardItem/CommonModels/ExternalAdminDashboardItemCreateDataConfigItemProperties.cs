using JetBrains.Annotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

/// <summary>
/// Represents dashboard item config item properties
/// </summary>
[PublicAPI]
public sealed record ExternalAdminDashboardItemCreateDataConfigItemProperties
{
    /// <summary>
    /// Id of the component item
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <summary>
    /// Title of the component item
    /// </summary>
    [JsonPropertyName("title")]
    public required string Title { get; init; }

    /// <summary>
    /// Flag whatever the component item is enabled
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("enabled")]
    public bool? Enabled { get; init; }

    /// <summary>
    /// Single line text area with SQL query
    /// </summary>
    [JsonPropertyName("formula")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Formula { get; init; }

    /// <summary>
    /// Flag whatever the formula is SQL
    /// </summary>
    [JsonPropertyName("isSqlMode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsSqlMode { get; init; } = false;

    /// <summary>
    /// Original formula of the item before we remove colorizing config item from the formula, only for UI
    /// </summary>
    /// <remarks>
    /// 1) Formula without colorizing: SELECT ReportId, ReportName, UpdEventDt, GroupName from PBI.GLOBALVIEWREPORTINFO<br/>
    /// 2) Original formula with colorizing: #PivotColorize(UpdEventDt)SELECT ReportId, ReportName, UpdEventDt, GroupName from PBI.GLOBALVIEWREPORTINFO
    /// </remarks>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OriginalFormula { get; init; }

    /// <summary>
    /// Values for a filter
    /// </summary>
    [JsonPropertyName("values")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(NumberArrayToStringArrayJsonConverter))]
    public List<string>? Values { get; init; }

    /// <summary>
    /// Type of the filter
    /// </summary>
    [JsonPropertyName("filter_type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalFilterType? FilterType { get; init; }

    /// <summary>
    /// Flag whatever the filter is Not Null type
    /// </summary>
    [JsonPropertyName("notNullSwitch")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? NotNullSwitch { get; init; }

    /// <summary>
    /// Join type
    /// </summary>
    [JsonPropertyName("join")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalJoinType? Join { get; init; }

    /// <summary>
    /// Flag whatever the item is deleted, only for UI
    /// </summary>
    [JsonPropertyName("deleted")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsDeleted { get; init; }

    /// <summary>
    /// Type of filter category
    /// </summary>
    [JsonPropertyName("filterCategory")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalFilterCategory? FilterCategory { get; init; }

    /// <summary>
    /// Sort type
    /// </summary>
    [JsonPropertyName("sort")]
    [JsonConverter(typeof(UppercaseStringNullableEnumConverter<ExternalConfigSortType?>))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalConfigSortType? SortType { get; init; }

    /// <summary>
    /// Type of the config
    /// </summary>
    [JsonPropertyName("type")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalConfigValueType? Type { get; init; }

    /// <summary>
    /// Flag whatever the config needs to apply for row or column
    /// </summary>
    [JsonPropertyName("apply_for")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalRowOrColumnType? ApplyFor { get; init; }

    /// <summary>
    /// Flag whatever the config needs to apply for plus or minus row
    /// </summary>
    [JsonPropertyName("is_plus_minus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsPlusMinus { get; init; }

    /// <summary>
    /// Axis config for pivot table component
    /// </summary>
    [JsonPropertyName("axis")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonConverter(typeof(StringNullableEnumConverter<ExternalSortAxis?>))]
    public ExternalSortAxis? Axis { get; init; }

    /// <summary>
    /// Key of pivot table formula
    /// </summary>
    [JsonPropertyName("pivot_key")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Key { get; init; }

    /// <summary>
    /// Sorting column stack config item
    /// </summary>
    [JsonPropertyName("pivot_column_stack")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? SortingColumnStack { get; init; }

    /// <summary>
    /// Format name config item
    /// </summary>
    [JsonPropertyName("format_name")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FormatName { get; init; }

    /// <summary>
    /// Count config item
    /// </summary>
    [JsonPropertyName("count")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Count { get; init; }

    /// <summary>
    /// Merge other a group count to other group
    /// </summary>
    [JsonPropertyName("merge_other")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? MergeOther { get; init; }

    /// <summary>
    /// Merge other alias config item
    /// </summary>
    [JsonPropertyName("other_alias")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OtherAlias { get; init; }
}
