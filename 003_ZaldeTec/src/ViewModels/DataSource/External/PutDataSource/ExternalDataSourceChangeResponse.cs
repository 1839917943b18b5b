/*
 * Response body for a change call: Success is left out of the JSON when null, and Id and Errors
 * when at their default, which for these reference types is also null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.DataSource.External.PutDataSource;

public sealed record ExternalDataSourceChangeResponse
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Success { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public List<string> Errors { get; init; }
}
