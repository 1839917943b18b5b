using ZaldeTec.Models.Enums;

namespace ZaldeTec.Models.Graph;

/// <summary>
/// Контракт Графа
/// </summary>
public interface IGraph
{
    /// <summary>
    /// Тип графа
    /// </summary>
    GraphType Graph { get; }
}
