/*
 * Describes the JSON shape of one sourceable row, used for both datasets and data sources. Fields
 * that only apply to one kind are nullable, and some are left out of the output when null.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.JsonConverters.Enums;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl.Sourceable;

public sealed class SourceableViewModel
{
    [JsonPropertyName("id")]
    public int Id { get; init; }
    
    /// <summary>
    /// The tagged converter writes the same alias string that SourceableQueryFilter compares
    /// against.
    /// </summary>
    [JsonPropertyName("type")]
    [JsonEnumTaggedConverter<SourceableType>("POSTSourceableAPI")]
    public SourceableType SourceableType { get; init; }
    
    [JsonPropertyName("name")]
    public string Name { get; init; }
    
    [JsonPropertyName("description")]
    public string Description { get; init; }
    
    [JsonPropertyName("ownerId")]
    public string OwnerId { get; init; }
    
    [JsonPropertyName("ownerName")]
    public string OwnerName { get; set; }
    
    [JsonPropertyName("dateCreated")]
    public DateTime DateCreated { get; init; }
    
    [JsonPropertyName("dateModified")]
    public DateTime? DateModified { get; init; }
    
    /// <summary>
    /// Omitted from the JSON when null rather than written as null.
    /// </summary>
    [JsonPropertyName("isDirect")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? IsDirect { get; init; }
    
    [JsonPropertyName("dataSourceType")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DataSourceType? DatasourceType { get; init; }
    
    /// <summary>
    /// Read-only and derived from DatasourceType: it gives the numeric enum value, or null when the
    /// type is null.
    /// </summary>
    [JsonPropertyName("dataSourceTypeId")]
    public int? DatasourceTypeId => (int?)DatasourceType;
    
    [JsonPropertyName("dataSourceCategory")]
    public DataSourceCategory? DatasourceCategory { get; init; }

    [JsonPropertyName("datasetCreationRestriction")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DatasetCreationRestriction? DatasetCreationRestriction { get; init; }
}
