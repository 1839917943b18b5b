/*
 * User group shape with init-only Id, Name and Description, set only when created.
 */
namespace ZaldeTec.Core.Interfaces.DTOs
{
    public interface IUserGroup
    {
        int Id { get; init; }

        string Name { get; init; }

        string Description { get; init; }
    }
}
