/*
 * Describes an OpenID user connector as an immutable record and builds a list of its changed
 * settings against another instance. It also holds two small records that pair a user with a
 * connector. ShowDifferenceWithDto checks nine settings in a fixed order and adds one
 * ChangedParameterRecord for each value that differs, holding the name, this value and the
 * compared value.
 */
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;

using ZaldeTec.Core.SerializationTypes;

namespace ZaldeTec.DTOs.UserConnectorDTOs;

/// <summary>
/// As a positional record, equality compares every member, but the EntryAttributes dictionary is
/// compared by reference, not by its content.
/// </summary>
public sealed record OpenIdUserConnectorDTO(
    int                         Id,
    UserConnector               Connector,
    string                      Url,
    bool                        UseForceRedirect,
    string                      Icon,
    string                      Title,
    string                      ClientId,
    string                      ClientSecret,
    string                      Key,
    int                         RedirectDelay,
    string                      RedirectUriHost,
    Dictionary<string, string>? EntryAttributes) : AbstractUserConnector;    
    

public static class OpenIdUserConnectorDtoExtension
{
    /// <summary>
    /// Id, Connector and EntryAttributes are never compared. When nothing differs, the result is an
    /// empty list.
    /// </summary>
    public static IEnumerable<ChangedParameterRecord> ShowDifferenceWithDto(this OpenIdUserConnectorDTO thisDto, OpenIdUserConnectorDTO compareDto)
    {

        List<ChangedParameterRecord> changedParameters = new();


        // String settings use ordinal equality, so a change of case only, such as "Login" to
        // "login", is still reported.
        if (thisDto.Url != compareDto.Url)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Url), thisDto.Url, compareDto.Url));
        }

        if (thisDto.UseForceRedirect != compareDto.UseForceRedirect)
        {
            // Non-string values are stored as text, so a flag going from true to false is recorded
            // as "True" and "False".
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.UseForceRedirect), thisDto.UseForceRedirect.ToString(),
                                                             compareDto.UseForceRedirect.ToString()));
        }

        if (thisDto.Icon != compareDto.Icon)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Icon), thisDto.Icon, compareDto.Icon));
        }

        if (thisDto.Title != compareDto.Title)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Title), thisDto.Title, compareDto.Title));
        }

        if (thisDto.ClientId != compareDto.ClientId)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.ClientId), thisDto.ClientId, compareDto.ClientId));
        }

        if (thisDto.ClientSecret != compareDto.ClientSecret)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.ClientSecret), thisDto.ClientSecret, compareDto.ClientSecret));
        }

        if (thisDto.Key != compareDto.Key)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.Key), thisDto.Key, compareDto.Key));
        }

        if (thisDto.RedirectDelay != compareDto.RedirectDelay)
        {
            // A delay changed from 5 to 10 yields ("RedirectDelay", "5", "10").
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.RedirectDelay), thisDto.RedirectDelay.ToString(),
                                                             compareDto.RedirectDelay.ToString()));
        }

        if (thisDto.RedirectUriHost != compareDto.RedirectUriHost)
        {
            changedParameters.Add(new ChangedParameterRecord(nameof(thisDto.RedirectUriHost), thisDto.RedirectUriHost,
                                                             compareDto.RedirectUriHost));
        }

        return changedParameters;
    }
}


/// <summary>
/// Each property replaces the one the record would otherwise create for its parameter and takes
/// that parameter's value. Because it is init-only, it can change only at construction or through a
/// with-expression.
/// </summary>
public sealed record UpdatedUserInfo(string UserId, string UserName, int ConnectorId, LdapUserConnector Connector)
{
    public string                UserId        { get; init; } = UserId;

    public string                UserName      { get; init; } = UserName;

    public int                   ConnectorId   { get; init; } = ConnectorId;

    public LdapUserConnector             Connector     { get; init; } = Connector;


}

/// <summary>
/// UserConnectorReferenceDto
/// </summary>
/// <param name="Name">Name</param>
public sealed record UserConnectorReferenceDto(string UserId, int IdUserConnector, string Name)
{
    /// <summary>
    /// Same pattern as UpdatedUserInfo: each property is set from its constructor parameter.
    /// </summary>
    public string UserId { get; init; } = UserId;

    public int IdUserConnector { get; init; } = IdUserConnector;

    public string Name { get; init; } = Name;
}
