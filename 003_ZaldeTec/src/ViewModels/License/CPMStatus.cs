namespace ZaldeTec.ViewModels.License;

/// <summary>
/// Représente l'état d'activation du module CPM
/// </summary>
public sealed record CPMStatus
{
    /// <summary>
    /// Module CPM activé ?
    /// </summary>
    public bool Active { get; set; }

    /// <summary>
    /// Date de fin de validité de l'activation du module CPM
    /// </summary>
    public DateTime? DateEnd { get; set; }
}
