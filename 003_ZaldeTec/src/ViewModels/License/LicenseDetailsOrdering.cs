/*
 * Describes how license details can be sorted: each property holds a SortDirection for one column,
 * and GetOrdering pairs each direction with a key selector on LicenseDetailsViewModel through the
 * Bind extension, yielding PropertySort entries.
 */
using System;
using System.Collections.Generic;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License
{
    public record LicenseDetailsOrdering : IQueryOrdering<LicenseDetailsViewModel>
    {
        public SortDirection LicenseType { get; set; }
        public SortDirection ActivateDate { get; set; }
        public SortDirection EndDate { get; set; }
        public SortDirection BlockedTo { get; set; }
        public SortDirection User { get; set; }
        public SortDirection LastLoginDate { get; set; }

        public IEnumerable<PropertySort<LicenseDetailsViewModel>> GetOrdering()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(LicenseType, x => x.LicenseType);
                bindings.Add(ActivateDate, i => i.ActivateDate);
                bindings.Add(EndDate, i => i.EndDate);
                bindings.Add(BlockedTo, x => x.BlockedTo);
                // User sorts by a normalized key: blank or whitespace-only names become null, and
                // others are trimmed and lower-cased, so " Bob" and "bob" sort as equal.
                bindings.Add(User, x => string.IsNullOrWhiteSpace(x.User) ? null : x.User.Trim().ToLower());
                bindings.Add(LastLoginDate, x => x.LastLoginDate);
            });
        }
    }
}
