/*
 * Positional record carrying page number, page size, search text, sort orders and filters for
 * license details.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.License
{
    public sealed record LicenseDetailsPageRequest(
        int? PageNumber,
        int? PageSize,
        string SearchText,
        LicenseDetailsOrdering[] Sort,
        LicenseDetailsFilter Filters) : IFullRequest<LicenseDetailsViewModel, LicenseDetailsFilter, LicenseDetailsOrdering>
    {
		/// <summary>
		/// Search covers User and LicenseType, each passed as an expression selector through the
		/// Props extension.
		/// </summary>
		public IEnumerable<Expression<Func<LicenseDetailsViewModel, string>>> GetSearchProperties() => this.Props(
            x => x.User,
            x => x.LicenseType);
    }

}
