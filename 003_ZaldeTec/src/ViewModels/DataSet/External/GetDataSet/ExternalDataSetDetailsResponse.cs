/*
 * Describes a data set's details for JSON serialization, with most properties bound to a fixed key
 * through JsonPropertyName. Instances are filled in by the mapping extension on
 * GetDataSetByIdViewModel and are immutable after initialization, since every property is
 * init-only.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

public sealed record ExternalDataSetDetailsResponse
{
  /// <summary>
  /// Id and DataSourceId are required, so every object initializer must set them; the other
  /// properties may be left at their defaults.
  /// </summary>
  [JsonPropertyName("id")]
  public required int Id { get; init; }

  [JsonPropertyName("name")]
  public string? Name { get; init; }

  [JsonPropertyName("description")]
  public string? Description { get; init; }

  [JsonPropertyName("dateModified")]
  public DateTime? DateModified { get; init; }

  [JsonPropertyName("ownerId")]
  public string? OwnerId { get; init; }

  [JsonPropertyName("ownerName")]
  public string? OwnerName { get; init; }

  [JsonPropertyName("relatedSets")]
  public IEnumerable<ExternalRelatedDataSetResponse>? RelatedSets { get; init; }

  [JsonPropertyName("relatedApplications")]
  public IEnumerable<ExternalRelatedApplicationResponse>? RelatedApplications { get; init; }

  [JsonPropertyName("dataSourceId")]
  public required int DataSourceId { get; init; }

  [JsonPropertyName("params")]
  public Dictionary<string, string>? Params { get; init; }

  [JsonPropertyName("fields")]
  public IEnumerable<ExternalDataSetFieldResponse>? Fields { get; init; }

  [JsonPropertyName("accessModifiers")]
  public ExternalDataSetResourceModifierResponse? AccessModifiers { get; init; }

  [JsonPropertyName("dwhSourceTypeId")]
  public ExternalDataSourceType? DwhSourceTypeId { get; init; }

  [JsonPropertyName("hasChildren")]
  public bool HasChildren { get; init; }

  [JsonPropertyName("isChild")]
  public bool IsChild { get; init; }

  [JsonPropertyName("isDirect")]
  public bool IsDirect { get; init; }

  /// <summary>
  /// When null, the parentDatasetId key is left out on write instead of being emitted with a null
  /// value.
  /// </summary>
  [JsonPropertyName("parentDatasetId")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
  public int? ParentDatasetId { get; init; }
  
  /// <summary>
  /// Errors and LastSuccessDataTransfer have no JsonPropertyName, so their keys follow the
  /// serializer's naming policy rather than a fixed name.
  /// </summary>
  public List<string>? Errors { get; init; }

  // dwh last success transfer data
  public DateTime? LastSuccessDataTransfer { get; init; }
}
