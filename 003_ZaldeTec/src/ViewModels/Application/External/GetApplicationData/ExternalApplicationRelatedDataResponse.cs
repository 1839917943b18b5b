/*
 * The external view of an application's related data: optional access modifiers and an optional
 * list of data sources, each with an explicit JSON name.
 */
using ZaldeTec.ViewModels.Application.External.GetApplication;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.External.GetApplicationData;

public sealed record ExternalApplicationRelatedDataResponse
{
    [JsonPropertyName("accessModifiers")] 
    public ExternalApplicationResourceModifierResponse? AccessModifiers { get; init; }
    [JsonPropertyName("data")] 
    public List<ExternalApplicationRelatedDataSourceResponse>? Data { get; init; }
}
