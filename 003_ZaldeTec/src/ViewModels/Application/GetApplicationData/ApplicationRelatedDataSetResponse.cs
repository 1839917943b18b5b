/*
 * Describes a related data set for a JSON response by id, name and an IsDirect flag.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.GetApplicationData;

public sealed record ApplicationRelatedDataSetResponse {
    public int Id { get; init; }

    public string Name { get; init; } = null!;

    public bool IsDirect { get; init; }

    /// <summary>
    /// A null Fields list is left out of the JSON entirely.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ApplicationDataSetFieldResponse>? Fields { get; init; }
}
