namespace ZaldeTec.ViewModels.Dashboard.Item;

using System.Text.Json.Serialization;

/// <summary>
/// Pagination pour le tableau seul.
/// </summary>
public sealed class DataItemViewOffsetPager
{
    /// <summary>
    /// Limitation du nombre de lignes renvoyées.
    /// </summary>
    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    /// <summary>
    /// Nombre de lignes ignorées au début.
    /// </summary>
    [JsonPropertyName("offset")]
    public int Offset { get; set; }
}
