/*
 * Defines the criteria for querying dashboard item view settings: a dashboard item id and a
 * dashboard id. GetFilters pairs each criterion with the entity member it tests and returns the
 * predicate expressions that Bind builds from those pairs.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public sealed class DashboardItemViewSettingsRepositoryFilter : IQueryFilter<DashboardItemBaseViewSettings>
    {
        #region Properties
        public PropertyFilter<int> DashboardItemId { get; set; }
        public PropertyFilter<int> DashboardId { get; set; }
        #endregion

        #region Methods
        public IEnumerable<Expression<Func<DashboardItemBaseViewSettings, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(DashboardItemId, x => x.DashboardItemId);
                // The settings entity has no dashboard id of its own, so this predicate reaches
                // the id through the DashboardItem navigation.
                bindings.Add(DashboardId, x => x.DashboardItem.DashboardId);
            });
        }
        #endregion
    }
}
