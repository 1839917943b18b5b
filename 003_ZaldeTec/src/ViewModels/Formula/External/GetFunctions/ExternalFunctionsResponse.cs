/*
 * Wraps the converted function entries in one object whose single data property carries the list
 * to the JSON output.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Formula.External.GetFunctions;

public sealed record ExternalFunctionsResponse
{
    public ExternalFunctionsResponse(List<ExternalFunctionResponse> data) => Data = data;

    [JsonPropertyName("data")]
    public List<ExternalFunctionResponse> Data { get; init; }
}
