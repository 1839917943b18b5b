/*
 * Filters dashboards by application id. GetFilters binds the ApplicationId property filter to the
 * entity's ApplicationId column and returns the resulting predicate expressions.
 * DashboardRepository.GetAllWhereAsync passes an instance of this filter to ApplyFilter. As a
 * record it has value equality, so two filters with equal properties compare equal.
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
    public sealed record DashboardRepositoryFilter : IQueryFilter<Database.Entities.Dashboard>
    {
        #region Properties
        /// <summary>
        /// Application's id
        /// </summary>
        public PropertyFilter<int> ApplicationId { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Gets collection of filters
        /// </summary>
        public IEnumerable<Expression<Func<Database.Entities.Dashboard, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(ApplicationId, x => x.ApplicationId);
            });
        }
        #endregion
    }
}
