using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;

/// <summary>
/// Схемы данных внешнего графика.
/// </summary>
public sealed record ExternalGraphTypeDataConfigResponse
{
    /// <summary>
    /// Наименование типа графика.
    /// </summary>
    public required string Name { get; init; }
    
    /// <summary>
    /// Отображаемое название типа графика.
    /// </summary>
    public required string Title { get; init; }
    
    /// <summary>
    /// Тип графика.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required ExternalGraphDataConfigSchemaType Type { get; init; }
    
    /// <summary>
    /// Максимально допустимое количество полей в схеме.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int Max { get; init; }

    /// <summary>
    /// Минимальное количество полей в схеме.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ExternalGraphTypeMinimumFieldsResponse? MinFieldsCount { get; init; }

    /// <summary>
    /// Минимальное и максимальное количество полей в схеме при совместном использовании полей из разных схем.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, ExternalGraphTypeLockOnResponse>? LockOn { get; init; }

    /// <summary>
    /// Совместное использование схемы.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, int>? HideOn { get; init; }
}
