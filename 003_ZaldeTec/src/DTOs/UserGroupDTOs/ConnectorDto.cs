/*
 * Carries a connector's Id, Name and Type; FromId builds one from an id alone.
 */
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.UserGroupDTOs;

public sealed record ConnectorDto
{
    public required int Id { get; init; }

    public required string Name { get; init; }

    public required UserConnectorType Type { get; init; }
    
    /// <summary>
    /// Only Id is filled in; Name is set to null despite being required, and Type gets the enum's
    /// default value.
    /// </summary>
    public static ConnectorDto FromId(int id) => new()
    {
        Id = id,
        Name = null!,
        Type = default,
    };
}
