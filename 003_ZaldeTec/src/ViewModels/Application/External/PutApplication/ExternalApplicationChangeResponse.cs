/*
 * Shapes the application returned after a change, giving each property an explicit JSON name such
 * as id and originalId instead of its C# name.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.PutApplication;

public sealed record ExternalApplicationChangeResponse
{
    [JsonPropertyName("id")]
    public Guid ApplicationId { get; init; }
    
    /// <summary>
    /// Nullable, unlike id, so it may carry no value.
    /// </summary>
    [JsonPropertyName("originalId")]
    public Guid? ApplicationOriginalId { get; init; }
    
    [JsonPropertyName("name")]
    public string Name { get; init; }
    
    [JsonPropertyName("description")]
    public string Description { get; init; }
    
    [JsonPropertyName("directoryId")]
    public int DirectoryId { get; init; }
    
    [JsonPropertyName("icon")]
    public string Icon { get; init; }
    
    [JsonPropertyName("datasourceId")]
    public int DatasourceId { get; init; }

    [JsonPropertyName("datasourceName")]
    public string DatasourceName { get; init; }
    
    /// <summary>
    /// Null when the source view model has no access modifiers, since the response mapper maps null
    /// to null.
    /// </summary>
    [JsonPropertyName("accessModifiers")]
    public ExternalApplicationChangeResourceModifierResponse AccessModifiers { get; init; }
}
