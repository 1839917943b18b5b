/*
 * Describes one external data set as sent to clients: its source, fields, transformations, ETL
 * load state, owner and access modifiers. Each property is written under a fixed camel-case JSON
 * name, and several of these differ from the C# names. Every property except ApplicationId is
 * required, so object initializers must set each one, even when the value is null. The ETL, owner,
 * source-name and parent properties are left out of the output when null, while the other nullable
 * properties are written as explicit nulls.
 */
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.DataSet.External.GetDataSet;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels;

public sealed record ExternalDataSetResponse
{
    [JsonPropertyName("id")] public required int Id { get; init; }
    [JsonPropertyName("name")] public required string Name { get; init; }
    [JsonPropertyName("description")] public required string Description { get; init; }
    /// <summary>
    /// There is no ignore condition here, so a null modification date is written as an explicit
    /// null.
    /// </summary>
    [JsonPropertyName("dateModified")] public required DateTime? DateModified { get; init; }
    /// <summary>
    /// The JSON name is dateCreated, although the property is called CreateDate.
    /// </summary>
    [JsonPropertyName("dateCreated")] public required DateTime CreateDate { get; init; }
    [JsonPropertyName("dataSourceId")] public required int DataSourceId { get; init; }
    [JsonPropertyName("dataSourceType")] public required string DataSourceType { get; init; }
    [JsonPropertyName("dataSourceTypeId")] public required ExternalDataSourceType? DataSourceTypeId { get; init; }

    /// <summary>
    /// Written as an object of string pairs, so an empty dictionary gives {}.
    /// </summary>
    [JsonPropertyName("params")] public required Dictionary<string, string> Params { get; init; }

    [JsonPropertyName("fields")] public required ExternalDataSetPageFieldResponse[] Fields { get; init; }

    [JsonPropertyName("transformations")]
    public required ExternalDataSetPageTransformationResponse[] Transformations { get; init; }

    [JsonPropertyName("etlLoadStatus")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required int? EtlLoadStatus { get; init; }

    [JsonPropertyName("etlLoadComment")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required string? EtlLoadComment { get; init; }

    [JsonPropertyName("etlLoadedDateTime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required DateTime? EtlLoadedDateTime { get; init; }

    [JsonPropertyName("etlPlanedDateTime")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required DateTime? EtlPlanedDateTime { get; init; }

    [JsonPropertyName("etlLoadStatusPrev")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required int? EtlLoadStatusPrev { get; init; }

    /// <summary>
    /// Written under the name dataSource, while DataSourceId and DataSourceType keep their own
    /// names.
    /// </summary>
    [JsonPropertyName("dataSource")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required string? DataSourceName { get; init; }

    [JsonPropertyName("ownerId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required string? OwnerId { get; init; }

    [JsonPropertyName("ownerName")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required string? OwnerName { get; init; }

    [JsonPropertyName("accessModifiers")] public required ExternalDataSetResourceModifierResponse? AccessModifiers { get; init; }

    /// <summary>
    /// This is not required, so it stays null unless set, and it is then written as null.
    /// </summary>
    [JsonPropertyName("applicationId")] public Guid? ApplicationId { get; init; }

    [JsonPropertyName("etlTransferStart")] public required bool EtlTransferStart { get; init; }

    [JsonPropertyName("forceTransferStart")]
    public required bool ForceTransferStart { get; init; }

    /// <summary>
    /// Left out of the JSON when null, so readers must take a missing key to mean no parent.
    /// </summary>
    [JsonPropertyName("parentDatasetId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public required int? ParentDatasetId { get; init; }

    [JsonPropertyName("hasChildren")] public required bool HasChildren { get; init; }

    [JsonPropertyName("isDirect")] public required bool IsDirect { get; init; }
}
