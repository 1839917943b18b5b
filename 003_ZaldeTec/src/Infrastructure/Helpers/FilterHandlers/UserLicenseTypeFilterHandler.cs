/*
 * Applies license-type security filters to UserLicenseReference rows through
 * UserLicense.LicenseType. Each filter value is parsed into BILicenseTypes, and the parsed values
 * are turned into an in or a notin PropertyFilter. Any other operator is rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using QLicenseCore;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

internal class UserLicenseTypeFilterHandler : ResourceFilterHandlerBase<UserLicenseReference>, ISecurityFilterHandler<UserLicenseReference>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserLicenseReference.UserLicense.LicenseType";

    protected override void Handle(EntityFilterContext<UserLicenseReference> filterContext,
        SecurityFilter filter)
    {
        filterContext.Add(GetLicenseFilter(filter), e => e.UserLicense.LicenseType);
    }
    
    private PropertyFilter<BILicenseTypes> GetLicenseFilter(SecurityFilter filter)
    {
        // No values means an empty PropertyFilter, returned before the operator is checked, so any
        // operator passes in that case.
        if (filter.Values == null || filter.Values.Count == 0)
        {
            return new PropertyFilter<BILicenseTypes>();
        }

        var licenseTypes = new List<BILicenseTypes>();
        foreach (var filterValue in filter.Values)
        {
            // One unparseable value throws ArgumentException here, unlike the
            // NotSupportedException raised below for an unsupported operator. Enum.TryParse is
            // case-sensitive and also accepts numeric strings.
            if (!Enum.TryParse<BILicenseTypes>(filterValue, out var convertedLicense))
            {
                throw new ArgumentException($"Не удалось преобразовать значение '{filterValue}' в enum BILicenseTypes.");
            }
            licenseTypes.Add(convertedLicense);
        }
        // in and notin take the same parsed array, and every other operator throws
        // NotSupportedException.
        return filter.FilterType switch
        {
            FilterType.@in => new PropertyFilter<BILicenseTypes> { ContainsIn = licenseTypes.ToArray() },
            FilterType.notin => new PropertyFilter<BILicenseTypes> { NotContainsIn = licenseTypes.ToArray() },
            _ => throw new NotSupportedException(
                $"Фильтр типа '{filter.FilterType}' не поддерживается для License.")
        };
    }
}
