/*
 * Turns an external user page request into the core UserPageRequest, passing page number, page
 * size and search text through unchanged and converting the sort list and the filters.
 */
using System;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;

internal static class ExternalUserPageRequestMapper
{
    /// <summary>
    /// Array.ConvertAll keeps the order of Sort, so the first ordering entry stays first, and it
    /// throws ArgumentNullException when Sort is null. Filters must not be null either, because
    /// ToUserFilter reads its members.
    /// </summary>
    internal static UserPageRequest ToUserPageRequest(this ExternalUserPageRequest request)
    {
        return new UserPageRequest(
            request.PageNumber,
            request.PageSize,
            request.SearchText,
            Array.ConvertAll(request.Sort, ToUserOrdering),
            request.Filters.ToUserFilter());
    }

    /// <summary>
    /// Each column's direction is converted to SortDirection with ToEnum, and one ordering entry
    /// may set several columns at once.
    /// </summary>
    private static UserOrdering ToUserOrdering(ExternalUserPageOrderingRequest ordering)
    {
        UserOrdering userOrdering = new()
        {
            UserName = ordering.UserName.ToEnum<SortDirection>(),
            Email = ordering.Email.ToEnum<SortDirection>(),
            DisplayName = ordering.DisplayName.ToEnum<SortDirection>(),
            IsActive = ordering.IsActive.ToEnum<SortDirection>(),
            DateCreated = ordering.DateCreated.ToEnum<SortDirection>(),
            DateModified = ordering.DateModified.ToEnum<SortDirection>(),
            ModifiedBy = ordering.ModifiedBy.ToEnum<SortDirection>(),
            IsAd = ordering.IsAd.ToEnum<SortDirection>(),
            AdDirectory = ordering.AdDirectory.ToEnum<SortDirection>(),
            LicenseType = ordering.LicenseType.ToEnum<SortDirection>(),
            UserGroups = ordering.UserGroups.ToEnum<SortDirection>(),
            UserConnectors = ordering.UserConnectors.ToEnum<SortDirection>(),
            LastLoginDate = ordering.LastLoginDate.ToEnum<SortDirection>()
        };

        return userOrdering;
    }
}
