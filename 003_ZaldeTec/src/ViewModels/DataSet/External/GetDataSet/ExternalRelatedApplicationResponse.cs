/*
 * Describes an application related to a dataset: a Guid id, a name and an icon under lowercase
 * JSON names. The constructor parameters share the property names, hence the this. assignments.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSet;

public sealed record ExternalRelatedApplicationResponse
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }
    
    [JsonPropertyName("name")]
    public string? Name { get; init; }
    
    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    public ExternalRelatedApplicationResponse(Guid Id, string? Name, string? Icon)
    {
        this.Id = Id;
        this.Name = Name;
        this.Icon = Icon;
    }
}
