/*
 * Models a JSON request body for changing an external dataset, mapping each property to a
 * camelCase key through System.Text.Json attributes. Id and DataSourceId are required, so object
 * initializers must set them. Properties marked to be ignored when null are left out of serialized
 * output while unset, and Type is kept out of JSON entirely.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet;

public sealed record ExternalDataSetChangeRequest
{
    [JsonPropertyName("id")]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("dateModified")]
    public DateTime? DateModified { get; init; }

    /// <summary>
    /// The property name differs from its key "dateCreated". Being a non-nullable DateTime, it is
    /// always written, and it holds DateTime.MinValue when never set.
    /// </summary>
    [JsonPropertyName("dateCreated")]
    public DateTime CreateDate { get; init; }

    [JsonPropertyName("dataSourceId")]
    public required int DataSourceId { get; init; }

    [JsonPropertyName("dataSourceType")]
    public string? DataSourceType { get; init; }

    /// <summary>
    /// This nullable enum sits beside the string DataSourceType, so either, both or neither may be
    /// filled.
    /// </summary>
    [JsonPropertyName("dataSourceTypeId")]
    public ExternalDataSourceType? DataSourceTypeId { get; init; }

    /// <summary>
    /// The params and fields arrays below have no null-skip attribute, so when unset they serialize
    /// as explicit nulls.
    /// </summary>
    [JsonPropertyName("params")]
    public Dictionary<string, string>? Params { get; init; }

    [JsonPropertyName("fields")]
    public ExternalDataSetChangeFieldRequest[]? Fields { get; init; }

    [JsonPropertyName("transformations")]
    public ExternalDataSetChangeTransformationRequest[]? Transformations { get; init; }

    /// <summary>
    /// The ETL status keys from here down to etlLoadStatusPrev are written only when set, so a
    /// request carrying no ETL state includes none of them.
    /// </summary>
    [JsonPropertyName("etlLoadStatus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EtlLoadStatus { get; init; }

    [JsonPropertyName("etlLoadComment")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? EtlLoadComment { get; init; }

    [JsonPropertyName("etlLoadedDateTime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? EtlLoadedDateTime { get; init; }

    [JsonPropertyName("etlPlanedDateTime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTime? EtlPlanedDateTime { get; init; }

    [JsonPropertyName("etlLoadStatusPrev")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? EtlLoadStatusPrev { get; init; }

    /// <summary>
    /// The friendly name of the external data source
    /// </summary>
    [JsonPropertyName("dataSource")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DataSourceName { get; init; }

    /// <summary>
    /// Id of the user which owns the dataset
    /// </summary>
    [JsonPropertyName("ownerId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnerId { get; init; }

    /// <summary>
    /// Friendly name of the owner
    /// </summary>
    [JsonPropertyName("ownerName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OwnerName { get; init; }

    /// <summary>
    /// Unlike the owner fields above, a null AccessModifiers is still written as an explicit null.
    /// </summary>
    [JsonPropertyName("accessModifiers")]
    public ExternalDataSetChangeResourceModifierRequest? AccessModifiers { get; init; }

    [JsonPropertyName("applicationId")]
    public Guid? ApplicationId { get; init; }

    /// <summary>
    /// Both flags default to false when absent and are always written.
    /// </summary>
    [JsonPropertyName("etlTransferStart")]
    public bool EtlTransferStart { get; init; }

    [JsonPropertyName("forceTransferStart")]
    public bool ForceTransferStart { get; init; }

    /// <summary>
    /// Id of the parent external dataset which this dataset is extended from
    /// </summary>
    [JsonPropertyName("parentDatasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? ParentDatasetId { get; init; }

    [JsonPropertyName("hasChildren")]
    public bool HasChildren { get; init; }

    [JsonPropertyName("isDirect")]
    public bool IsDirect { get; init; }

    /// <summary>
    /// Type is never read from or written to JSON, so it can only be set in code.
    /// </summary>
    [JsonIgnore]
    public ExternalEtlTableType Type { get; init; }
}
