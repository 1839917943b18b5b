/*
 * Builds the starting query for the shared replace strategy from the data sources linked to one
 * application. It takes that application's ApplicationDataSources rows, flattens their data
 * sources' data sets, and keeps only the direct ones. The application id is fixed at construction,
 * and the rest goes to the base class.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public sealed class StrategyForDataSetsIsNotFromDwh : StrategyForGettingDataSetsForReplaceBase
{
    /// <summary>
    /// Selects the ApplicationDataSources rows for the query. It is set once in the constructor and
    /// read each time the query is built.
    /// </summary>
    private readonly int _applicationId;

    public StrategyForDataSetsIsNotFromDwh(int applicationId,
                                           ZaldeTecDatabaseContext db,
                                           IAccessCheckerFacade accessCheckerFacade,
                                           IEnumerable<int> existingDataSetsInModel,
                                           IQueryPaging? paging = null,
                                           IQuerySearchFilter? searchFilter = null)
        : base(db, accessCheckerFacade, existingDataSetsInModel, paging, searchFilter)
    {
        _applicationId = applicationId;
    }


    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        // Example: an application linked to source A (3 direct sets, 1 not) and source B (2 direct
        // sets) yields 5 data sets. No Distinct is applied, so each link contributes its own rows.
        var appDataSourceList = _db.ApplicationDataSources.Include(appSource => appSource.DataSource)
                                   .ThenInclude(source => source.DataSets)
                                   .Where(appSource => appSource.ApplicationId == _applicationId)
                                   .SelectMany(appSource => appSource.DataSource.DataSets)
                                   .Where(dataSet => dataSet.IsDirect);

        return appDataSourceList;
    }
}
