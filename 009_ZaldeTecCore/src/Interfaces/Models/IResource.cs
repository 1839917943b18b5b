namespace ZaldeTec.Core.Interfaces.Models;

/// <summary>
/// OwnerId is a string even when TId, the resource key, is not.
/// </summary>
public interface IResource<TId> : IEntity<TId>
{
    /// <summary>
    /// Id владельца ресурса
    /// </summary>
    string OwnerId { get; set; }

    /// <summary>
    /// Имя
    /// </summary>
    string Name { get; set; }
}
