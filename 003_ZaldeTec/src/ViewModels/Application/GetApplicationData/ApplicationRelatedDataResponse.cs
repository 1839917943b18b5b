/*
 * Pairs a list of related data sources with their access modifiers; both start as null!, which
 * only silences nullable warnings, so callers must set them.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.GetApplicationData;

public sealed record ApplicationRelatedDataResponse {
    [JsonPropertyName("accessModifiers")]
    public ResourceModifierViewModel AccessModifiers { get; init; } = null!;

    [JsonPropertyName("data")]
    public List<ApplicationRelatedDataSourceResponse> Data { get; init; } = null!;
}
