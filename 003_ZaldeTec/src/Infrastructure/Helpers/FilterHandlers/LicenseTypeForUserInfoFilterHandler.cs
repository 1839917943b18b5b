/*
 * Applies security filters on the license-type attribute to UserInfo rows. GetLicenseFilter parses
 * each filter value into BILicenseTypes and, for the in operator only, builds a PropertyFilter.
 * That filter is matched against the user's LicenseType.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo;
using QLicenseCore;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class LicenseTypeForUserInfoFilterHandler : CollectionFilterHandlerBase<UserInfo>, ISecurityFilterHandler<UserInfo>
{
    public bool CanHandle(SecurityFilter filter) =>
        filter.Attribute == "UserLicenseReference.UserLicense.LicenseType";

    protected override void Handle(EntityFilterContext<UserInfo> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetLicenseFilter(filter), e => e.LicenseType);
    }

    private PropertyFilter<BILicenseTypes> GetLicenseFilter(SecurityFilter filter)
    {
        // With no values the result is an empty PropertyFilter, returned before the filter type is
        // checked, so even an unsupported operator does not throw here.
        if (filter.Values == null || filter.Values.Count == 0)
        {
            return new PropertyFilter<BILicenseTypes>();
        }

        var licenseTypes = new List<BILicenseTypes>();
        foreach (var filterValue in filter.Values)
        {
            // Every value must parse. One bad value aborts the whole filter with
            // NotSupportedException rather than being skipped. Enum.TryParse here is
            // case-sensitive and also accepts numeric strings.
            if (!Enum.TryParse<BILicenseTypes>(filterValue, out var convertedLicense))
            {
                throw new NotSupportedException(
                    $"Не удалось преобразовать значение '{filterValue}' в enum BILicenseTypes для фильтра '{filter.FilterType}'");
            }
            licenseTypes.Add(convertedLicense);
        }
        // Any operator other than in, notin included, throws NotSupportedException after all
        // values have been parsed.
        return filter.FilterType switch
        {
            FilterType.@in => new PropertyFilter<BILicenseTypes> { ContainsIn = licenseTypes.ToArray() },
            _ => throw new NotSupportedException(
                $"Фильтр типа '{filter.FilterType}' не поддерживается для LicenseType.")
        };
    }
}
