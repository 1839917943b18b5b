namespace ZaldeTec.Core.Interfaces.DTOs;

/// <summary>
/// Represents the basic information of a user group.
/// </summary>
public interface IUserGroup
{
    /// <summary>
    /// Gets the unique identifier of the user group.
    /// </summary>
    int Id { get; init; }

    /// <summary>
    /// Gets the name of the user group.
    /// </summary>
    string Name { get; init; }
    /// <summary>
    /// Get or initialize a class instance description
    /// </summary>
    string Description { get; init; }
}
