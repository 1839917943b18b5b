namespace ZaldeTec.SerializationTypes.Enums.GeoServer;

/// <summary>
/// Starts at 1, so the default is neither FeatureType nor Coverage.
/// </summary>
public enum LayerResourceType
{
    /// <summary>
    /// векторная модель
    /// </summary>
    FeatureType = 1,
    /// <summary>
    /// растровая модель
    /// </summary>
    Coverage = 2
}
