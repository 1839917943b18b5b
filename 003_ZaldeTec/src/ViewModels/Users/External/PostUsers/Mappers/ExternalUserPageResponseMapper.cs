/*
 * Turns a paged list of Paginator.User into the external response: TotalCount carries over, and
 * each user is copied field by field into an ExternalUserResponse in list order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ZaldeTec.Core.Query;
using ZaldeTec.ViewModels.Users.External.PostUsers.ResponseModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;

/// <summary>
/// Keeps the lambdas below instead of the method-group form that this inspection would suggest.
/// </summary>
[SuppressMessage("ReSharper", "ConvertClosureToMethodGroup")]
internal static class ExternalUserPageResponseMapper
{
    internal static ExternalUserPageResponse ToExternalUserPageResponse(this PagedList<Paginator.User> users) =>
        new()
        {
            TotalCount = users.TotalCount,
            Data = users.Data.ConvertAll(user =>
            {
                // UserGroups passes through as the same reference, while connectors become new
                // id-and-name responses. A null connector list stays null through ?. rather than
                // becoming empty.
                return new ExternalUserResponse
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    DisplayName = user.DisplayName,
                    Email = user.Email,
                    IsAd = user.IsAd,
                    AdDirectory = user.AdDirectory,
                    AdId = user.AdId,
                    IsActive = user.IsActive,
                    DateCreated = user.DateCreated,
                    DateModified = user.DateModified,
                    ModifiedBy = user.ModifiedBy,
                    LicenseType = user.LicenseType,
                    UserGroups = user.UserGroups,
                    UserConnectors = user.UserConnectors?.Select(connector => new ExternalUserPersonalConnectorResponse(connector.Id, connector.Name)).ToList(),
                    IsPasswordless = user.IsPasswordless,
                    LastLoginDate = user.LastLoginDate,
                };
            }),
        };
}
