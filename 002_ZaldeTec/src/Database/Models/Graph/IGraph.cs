using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Models.Graph;

/// <summary>
/// Provides generic solution for all graph classes.
/// </summary>
public interface IGraph
{
    /// <summary>
    /// Get-only, so an implementer can return a fixed kind for its class.
    /// </summary>
    GraphType Graph { get; }
}
