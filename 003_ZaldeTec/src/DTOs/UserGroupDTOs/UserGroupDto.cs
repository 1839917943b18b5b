/*
 * Models a user group whose directory kind comes from its first connector. It adds a test for an
 * unfilled record and a comparison that lists changed fields against another group.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Interfaces.DTOs;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.DTOs.UserGroupDTOs;

public sealed record UserGroupDto : IUserGroup
{
    public required int Id { get; init; }
    
    public string? Name { get; init; }

    public string? Description { get; init; }

    public string? ActiveDirectorySid { get; init; }

    /// <summary>
    /// An Id of 0 or less, with no name, description, SID or connectors, counts as empty.
    /// DateCreated is ignored.
    /// </summary>
    public bool IsEmpty => Id <= 0 && (Connectors is null || Connectors.Count == 0) && string.IsNullOrEmpty(Name) && string.IsNullOrEmpty(Description) && string.IsNullOrEmpty(ActiveDirectorySid);

    /// <summary>
    /// Starts as an empty list but can be set to null, and both count as having no connectors.
    /// </summary>
    public List<ConnectorDto>? Connectors { get; set; } = new();

    /// <summary>
    /// Only the first connector decides: [OpenId, Ldap] gives OpenId, while a null or empty list,
    /// or any other type, gives LocalGroup.
    /// </summary>
    public ConnectorType ConnectorType => Connectors?.FirstOrDefault()?.Type switch
    {
        UserConnectorType.Ldap   => ConnectorType.Ldap,
        UserConnectorType.OpenId => ConnectorType.OpenId,
        _                        => ConnectorType.LocalGroup
    };

    public DateTime? DateCreated { get; set; }

}
public static class UserGroupDtoExtension
{
    /// <summary>
    /// Null is written as an empty string, so null against "" still yields an entry with two empty
    /// values. Connectors and DateCreated are not compared.
    /// </summary>
    public static IEnumerable<IChangedParameter> ShowDifferenceWithDto(this UserGroupDto thisDto, UserGroupDto compareDto)
    {
        List<ChangedParameterRecord> changedParameters = new();

        if (thisDto.Id != compareDto.Id)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Id), thisDto.Id.ToString(), compareDto.Id.ToString()));
        }

        if (thisDto.Name != compareDto.Name)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Name), thisDto.Name ?? string.Empty, compareDto.Name ?? string.Empty));
        }

        if (thisDto.Description != compareDto.Description)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Description), thisDto.Description ?? string.Empty,
                                                             compareDto.Description ?? string.Empty));
        }

        if (thisDto.ActiveDirectorySid != compareDto.ActiveDirectorySid)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.ActiveDirectorySid), thisDto.ActiveDirectorySid ?? string.Empty,
                                                             compareDto.ActiveDirectorySid ?? string.Empty));
        }

        return changedParameters;
    }
}
