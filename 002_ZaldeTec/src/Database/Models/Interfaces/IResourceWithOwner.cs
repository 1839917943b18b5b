using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Database.Models.Interfaces;

/// <summary>
/// Provides generic solution for entities that have ownership field.
/// </summary>
public interface IResourceWithOwner<TId> : IResource<TId>
{
    /// <summary>
    /// Holds the owning user entity itself, not just its id.
    /// </summary>
    ZaldeTecUser Owner { get; set; }
}
