/*
 * Describes optional per-column conditions for a license details list and turns them into
 * predicate expressions over LicenseDetailsListItem. GetFilters passes each filter, together with
 * a selector for the column it targets, to the Bind extension, which produces the expressions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License;
public sealed record LicenseDetailsFilter : IQueryFilter<LicenseDetailsListItem>
{
    public StringFilter? LicenseType { get; set; }

    public NullableDateFilter? ActivateDate { get; set; }
    public NullableDateFilter? EndDate { get; set; }
    public NullableDateFilter? BlockedTo { get; set; }

    public StringFilter? User { get; set; }
    public NullableDateFilter? LastLoginDate { get; set; }

    public IEnumerable<System.Linq.Expressions.Expression<Func<LicenseDetailsListItem, bool>>> GetFilters()
    {
        return this.Bind(bindings =>
        {
            // The string filter is compared against a display label, not the enum name: RTL
            // becomes "Base", Pro stays "Pro", and every other value falls to "NFR", so a filter
            // for "Base" selects RTL rows.
            bindings.Add(LicenseType, x =>
                x.LicenseType == QLicenseCore.BILicenseTypes.RTL ? "Base":
                x.LicenseType == QLicenseCore.BILicenseTypes.Pro ? "Pro" :
                "NFR");
            bindings.Add(ActivateDate, i => i.ActivateDate);
            bindings.Add(EndDate, i => i.EndDate);
            bindings.Add(BlockedTo, x => x.BlockedTo);
            bindings.Add(User, x => x.User);
            bindings.Add(LastLoginDate, x => x.LastLoginDate);

        });
    }
}
