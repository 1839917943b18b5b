/*
 * Builds the core UserFilter from the external filter request, converting each property filter
 * with the matching converter from ExternalUserPageFilterModelsMapper.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Users.External.PostUsers.RequestModels;

namespace ZaldeTec.ViewModels.Users.External.PostUsers.Mappers;

internal static class ExternalUserPageFilterRequestMapper
{
    /// <summary>
    /// The request itself must not be null, because every property is read from it. For
    /// AdDirectory, UserGroups and UserConnectors, the plain filter takes precedence over the
    /// collection form. When only the collection is given, its Contains values are joined with ",
    /// ".
    /// </summary>
    internal static UserFilter ToUserFilter(this ExternalUserPageFilterRequest filter)
    {
        UserFilter userFilter = new()
        {
            UserName = filter.UserName.ToStringFilter(),
            Email = filter.Email.ToStringFilter(),
            DisplayName = filter.DisplayName.ToStringFilter(),
            IsActive = filter.IsActive.ToBooleanFilter(),
            DateCreated = filter.DateCreated.ToNullableDateFilter(),
            DateModified = filter.DateModified.ToNullableDateFilter(),
            ModifiedBy = filter.ModifiedBy.ToStringFilter(),
            IsAd = filter.IsAd.ToBooleanFilter(),
            AdDirectory = filter.AdDirectoryCollection.ToSourceStringFilter(filter.AdDirectory, ", "),
            LicenseType = filter.LicenseType.ToStringFilter(),
            UserGroups = filter.UserGroupsCollection.ToSourceStringFilter(filter.UserGroups, ", "),
            UserConnectors = filter.UserConnectorsCollection.ToSourceStringFilter(filter.UserConnectors, ", "),
            LastLoginDate = filter.LastLoginDate.ToNullableDateFilter()
        };

        return userFilter;
    }
}
