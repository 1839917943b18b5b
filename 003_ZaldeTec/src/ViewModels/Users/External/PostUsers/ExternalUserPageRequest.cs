using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers;

/// <summary>
/// Request of a page of the user list through the external API.
/// </summary>
public sealed record ExternalUserPageRequest
{
    public int? PageNumber { get; init; }

    public int? PageSize { get; init; }

    /// <summary>
    /// Text searched in user name, e-mail and display name.
    /// </summary>
    public string? SearchText { get; init; }

    public ExternalUserPageOrderingRequest[] Sort { get; init; } = [];

    public ExternalUserPageFilterRequest Filters { get; init; } = new();
}
