namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Contient les valeurs de configuration pour les API de tracing.
/// </summary>
public class TracingSettings
{
    /// <summary>
    /// Obtient ou définit une valeur indiquant si la récupération des traces à partir de toutes les API est activée.
    /// </summary>
    public bool GetTracesFromAllApi { get; set; }
}
