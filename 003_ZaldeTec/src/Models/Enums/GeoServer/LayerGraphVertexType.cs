using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums.GeoServer;

/// <summary>
/// дискриминатор вершины графа слоев
/// </summary>
public enum LayerGraphVertexType
{
    /// <summary>
    /// слой
    /// </summary>
    layer = 1,
    
    /// <summary>
    /// группа слоев
    /// </summary>
    group = 2
}
