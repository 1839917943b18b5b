using ZaldeTec.ViewModels.Users.External.PostUsers.ResponseModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers;

/// <summary>
/// A page of the user list through the external API.
/// </summary>
public sealed record ExternalUserPageResponse
{
    /// <summary>
    /// Number of users matching the request, on all pages.
    /// </summary>
    public int TotalCount { get; init; }

    public List<ExternalUserResponse> Data { get; init; } = [];
}
