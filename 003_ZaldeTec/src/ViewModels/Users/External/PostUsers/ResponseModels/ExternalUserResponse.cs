/*
 * Shape of one external user in a response, covering the user's identity, directory-account
 * fields, status flags, license type, groups as a single string and a list of connectors.
 */
namespace ZaldeTec.ViewModels.Users.External.PostUsers.ResponseModels;

using System;
using System.Collections.Generic;

public sealed record ExternalUserResponse
{
    public string Id { get; init; }
    public string UserName { get; init; }
    public string DisplayName { get; init; }
    public string Email { get; init; }
    public bool IsAd { get; init; }
    public string AdDirectory { get; init; }
    public string AdId { get; init; }
    public bool IsActive { get; init; }
    /// <summary>
    /// These timestamps may be null and use DateTime with no offset, unlike the DateTimeOffset
    /// range in requests.
    /// </summary>
    public DateTime? DateCreated { get; init; }
    public DateTime? DateModified { get; init; }
    public string ModifiedBy { get; init; }
    public string LicenseType { get; init; }
    public string UserGroups { get; init; }
    public List<ExternalUserPersonalConnectorResponse> UserConnectors { get; init; }
    public bool IsPasswordless { get; init; }
    public DateTime? LastLoginDate { get; init; }
}
