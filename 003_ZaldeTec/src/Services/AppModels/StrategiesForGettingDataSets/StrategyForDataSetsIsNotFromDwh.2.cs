/*
 * For one application, lists the direct data sets of its linked data sources, which the base class
 * uses as the set of possible replacements. The base class runs its own paged, access-filtered
 * query over data sets and only marks which of those appear in this one.
 */
using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public sealed class StrategyForDataSetsIsNotFromDwh : StrategyForGettingDataSetsForReplaceBase
{
    private readonly int _applicationId;

    public StrategyForDataSetsIsNotFromDwh(
        int applicationId,
        ZaldeTecDatabaseContext db,
        IAccessCheckerFacade accessCheckerFacade,
        IEnumerable<int> existingDataSetsInModel,
        IQueryPaging? paging = null,
        IQuerySearchFilter? searchFilter = null)
        : base(db, accessCheckerFacade, existingDataSetsInModel, paging, searchFilter) =>
        _applicationId = applicationId;

    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        // Goes from the application's links to their data sources' data sets and keeps direct
        // ones; the base class selects only Id, so the Include chain does not change which ids
        // come back.
        var query = _db.ApplicationDataSources
            .Include(appSource => appSource.DataSource)
                .ThenInclude(source => source.DataSets)
            .Where(appSource => appSource.ApplicationId == _applicationId)
            .SelectMany(appSource => appSource.DataSource.DataSets)
            .Where(dataSet => dataSet.IsDirect);

        return query;
    }
}
