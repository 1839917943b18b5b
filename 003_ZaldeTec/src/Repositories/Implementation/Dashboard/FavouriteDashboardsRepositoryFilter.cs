/*
 * Filters favourite dashboard entries by user id and dashboard id. GetFilters binds each property
 * filter to the matching column of FavouriteDashboard and returns the predicate expressions.
 * FavouriteDashboardsRepository.GetAllWhereAsync passes an instance of this filter to ApplyFilter.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed record FavouriteDashboardsRepositoryFilter : IQueryFilter<Database.Entities.FavouriteDashboard>
    {
        #region Properties
        public PropertyFilter<string> UserId { get; set; }
        public PropertyFilter<int> DashboardId { get; set; }
        #endregion

        #region Methods
        public IEnumerable<Expression<Func<FavouriteDashboard, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                // The user id is compared as a string, while the dashboard id on the next binding
                // is an integer.
                bindings.Add(UserId, x => x.UserId);
                bindings.Add(DashboardId, x => x.DashboardId);
            });
        }
        #endregion
    }
}
