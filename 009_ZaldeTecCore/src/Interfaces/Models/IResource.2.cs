/*
 * Entity with a string OwnerId and a Name, on top of IEntity's Id.
 */
namespace ZaldeTec.Core.Interfaces.Models
{
    public interface IResource<TId> : IEntity<TId>
    {
        string OwnerId { get; set; }
        string Name { get; set; }
    }
}
