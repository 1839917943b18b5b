/*
 * Response saying whether dataset duplication is allowed, serialized as duplicateDatasets.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application;

public record DuplicateApplicationOptionsResponse(
    [property: JsonPropertyName("duplicateDatasets")]
    bool DuplicateDatasetsAreAllowed);
