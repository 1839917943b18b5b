/*
 * Applies license-type security filters where the item being filtered is itself a BILicenseTypes
 * value. The filter values are parsed into the enum and, for the in operator only, turned into a
 * PropertyFilter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using ZaldeTec.Core.Enums;
using static ZaldeTec.Core.Extensions.QueryFilterExtension;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using QLicenseCore;

namespace ZaldeTec.Infrastructure.Helpers.FilterHandlers;

public class UserLicenseTypeForZaldeTecUserFilterHandler : CollectionFilterHandlerBase<BILicenseTypes>, ISecurityFilterHandler<BILicenseTypes>
{
    public bool CanHandle(SecurityFilter filter) => filter.Attribute == "UserLicenseReference.UserLicense.LicenseType";

    protected override void Handle(EntityFilterContext<BILicenseTypes> filterContext, SecurityFilter filter)
    {
        // The identity selector hands the enum value itself to the filter, since this context
        // works on license types rather than on an entity with a LicenseType property.
        filterContext.Add(GetLicenseFilter(filter), e => e );
    }

    private PropertyFilter<BILicenseTypes> GetLicenseFilter(SecurityFilter filter)
    {
        // Empty or missing values give an empty filter, whatever the operator is.
        if (filter.Values == null || filter.Values.Count == 0)
        {
            return new PropertyFilter<BILicenseTypes>();
        }

        var licenseTypes = new List<BILicenseTypes>();
        foreach (var filterValue in filter.Values)
        {
            // A value that is neither a BILicenseTypes name nor a number throws
            // NotSupportedException and stops the whole filter.
            if (!Enum.TryParse<BILicenseTypes>(filterValue, out var convertedLicense))
            {
                throw new NotSupportedException(
                    $"Не удалось преобразовать значение '{filterValue}' в enum BILicenseTypes для фильтра '{filter.FilterType}'");
            }
            licenseTypes.Add(convertedLicense);
        }
        // Only in is accepted, and notin and every other operator throw.
        return filter.FilterType switch
        {
            FilterType.@in => new PropertyFilter<BILicenseTypes> { ContainsIn = licenseTypes.ToArray() },
            _ => throw new NotSupportedException(
                $"Фильтр типа '{filter.FilterType}' не поддерживается для LicenseType.")
        };
    }
}
