using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;

/// <summary>
/// Ограничения на минимальное количество полей в зависимости от наличия других полей в схеме.
/// </summary>
public sealed record ExternalGraphTypeMinimumFieldsResponse
{
    /// <summary>
    /// Количество полей по умолчанию.
    /// </summary>
    public required int Count { get; init; }

    /// <summary>
    /// Количество полей в зависимости от других.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string[]? Related { get; init; }
}
