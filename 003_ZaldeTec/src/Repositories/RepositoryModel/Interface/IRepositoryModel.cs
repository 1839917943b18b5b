namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// A model that repositories take and return instead of the stored entity. It is identified by
/// the same key as the entity it stands for.
/// </summary>
public interface IRepositoryModel<TId> : IEntity<TId>
{
}
