/*
 * Turns license-detail filter criteria into predicate expressions over LicenseDetailsViewModel.
 * Each criterion property is paired with the view-model member it tests, and GetFilters hands
 * those pairings to the Bind extension, which returns the sequence of expressions.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License
{
    public sealed record LicenseDetailsFilter : IQueryFilter<LicenseDetailsViewModel>
    {
        public StringFilter LicenseType { get; set; }

        public NullableDateFilter ActivateDate { get; set; }
        public NullableDateFilter EndDate { get; set; }
        public NullableDateFilter BlockedTo { get; set; }
        public StringFilter User { get; set; }
        public NullableDateFilter LastLoginDate { get; set; }

        public IEnumerable<Expression<Func<LicenseDetailsViewModel, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add<string>(LicenseType, x => x.LicenseType);
                // Date criteria bind with DateTime? as the type argument, matching both the
                // nullable date filters and the nullable view-model members.
                bindings.Add<DateTime?>(ActivateDate, i => i.ActivateDate);
                bindings.Add<DateTime?>(EndDate, i => i.EndDate);
                bindings.Add<DateTime?>(BlockedTo, x => x.BlockedTo);
                bindings.Add<string>(User, x => x.User);
                bindings.Add<DateTime?>(LastLoginDate, x => x.LastLoginDate);
            });
        }
    }
}
