namespace ZaldeTec.Models.Enums.GeoServer;

/// <summary>
/// Типы ресурсов слоя ГС
/// </summary>
public enum LayerResourceType  
{
    /// <summary>
    /// Numbering starts at one, so a default zero matches no member.
    /// </summary>
    FeatureType = 1,
    Coverage = 2
}
