/*
 * Describes one applied dashboard filter as a JSON record for System.Text.Json. Most properties
 * have an explicit JSON name and are left out of the output when unset. Title is always written,
 * and Id is omitted when it is zero. Enum values go through string or custom converters, so their
 * JSON form comes from those converters rather than from numeric values.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;

public sealed record ExternalDashboardAppliedFilterPropertiesResponse
{
  /// <summary>
  /// Being required forces callers to set it, but a value of 0 still leaves it out of the JSON
  /// because of WhenWritingDefault.
  /// </summary>
  [JsonPropertyName("id")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public required int Id { get; init; }

  /// <summary>
  /// This is the only property with no ignore condition, so it is written on every serialization.
  /// </summary>
  [JsonPropertyName("title")]
  public required string Title { get; init; }

  [JsonPropertyName("enabled")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? Enabled { get; init; }

  /// <summary>
  /// The null! default only silences the nullability warning; if nothing is assigned, the value
  /// stays null and is left out of the output.
  /// </summary>
  [JsonPropertyName("formula")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string Formula { get; init; } = null!;

  /// <summary>
  /// Defaults to false rather than null, so it appears as false in the JSON unless a caller sets it
  /// to null explicitly.
  /// </summary>
  [JsonPropertyName("isSqlMode")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? IsSqlMode { get; init; } = false;

  /// <summary>
  /// Has no JsonPropertyName, so its JSON name comes from the property name under whatever naming
  /// policy the serializer options apply.
  /// </summary>
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? OriginalFormula { get; init; } = null;

  /// <summary>
  /// Reading and writing go through the custom values converter instead of the default list
  /// handling.
  /// </summary>
  [JsonPropertyName("values")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  [JsonConverter(typeof(ExternalDashboardAppliedFilterValuesResponseConverter))]
  public List<string>? Values { get; init; } = null;

  /// <summary>
  /// JsonStringEnumConverter writes the enum member name as a string, not its number.
  /// </summary>
  [JsonPropertyName("filter_type")]
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalFilterType? FilterType { get; init; } = null;

  [JsonPropertyName("notNullSwitch")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? NotNullSwitch { get; init; } = null;

  [JsonPropertyName("join")]
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalJoinType? Join { get; init; } = null;

  /// <summary>
  /// Serialized under the key deleted, not isDeleted.
  /// </summary>
  [JsonPropertyName("deleted")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? IsDeleted { get; init; } = null;

  [JsonPropertyName("filterCategory")]
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalFilterCategory? FilterCategory { get; init; } = null;

  /// <summary>
  /// Unlike the neighbouring enums, this one uses a dedicated converter rather than
  /// JsonStringEnumConverter.
  /// </summary>
  [JsonPropertyName("sort")]
  [JsonConverter(typeof(ExternalDashboardUpperCaseNullableEnumResponseConverter<ExternalConfigSortType>))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalConfigSortType? SortType { get; init; } = null;

  [JsonPropertyName("type")]
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalConfigValueType? Type { get; init; } = null;

  [JsonPropertyName("apply_for")]
  [JsonConverter(typeof(JsonStringEnumConverter))]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public ExternalRowOrColumnType? ApplyFor { get; init; } = null;

  [JsonPropertyName("is_plus_minus")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? IsPlusMinus { get; init; } = null;

  [JsonPropertyName("axis")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  [JsonConverter(typeof(ExternalDashboardNullableEnumResponseConverter<ExternalSortAxis>))]
  public ExternalSortAxis? Axis { get; init; } = null;

  /// <summary>
  /// Key and SortingColumnStack differ from their JSON keys pivot_key and pivot_column_stack, so
  /// match payloads by the JSON key.
  /// </summary>
  [JsonPropertyName("pivot_key")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? Key { get; init; } = null;

  [JsonPropertyName("pivot_column_stack")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public List<string>? SortingColumnStack { get; init; } = null;

  [JsonPropertyName("format_name")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? FormatName { get; init; } = null;

  [JsonPropertyName("count")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? Count { get; init; } = null;

  [JsonPropertyName("merge_other")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public bool? MergeOther { get; init; } = null;

  [JsonPropertyName("other_alias")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public string? OtherAlias { get; init; } = null;
}
