using System.Text.Json.Serialization;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// Export shape of a relationship between two data set fields of an application's model. The field
/// ids are the exporting server's ids; ApplicationId is the application's external id.
/// </summary>
public sealed class ModelRelationshipExportView
{
    [JsonPropertyName("applicationId")]
    public Guid ApplicationId { get; set; }

    [JsonPropertyName("leftFieldId")]
    public int LeftFieldId { get; set; }

    [JsonPropertyName("rightFieldId")]
    public int RightFieldId { get; set; }

    [JsonPropertyName("modelRelationshipType")]
    public ModelRelationshipType ModelRelationshipType { get; set; }
}
