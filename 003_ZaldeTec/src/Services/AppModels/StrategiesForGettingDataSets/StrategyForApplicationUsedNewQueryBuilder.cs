/*
 * Supplies the starting data-set query for the shared replace strategy base, keeping only data
 * sets whose IsDirect flag is false. Every constructor argument is passed to the base class
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public sealed class StrategyForApplicationUsedNewQueryBuilder : StrategyForGettingDataSetsForReplaceBase
{
    public StrategyForApplicationUsedNewQueryBuilder(ZaldeTecDatabaseContext db,
                                                     IAccessCheckerFacade accessCheckerFacade,
                                                     IEnumerable<int> existingDataSetsInModel,
                                                     IQueryPaging? paging = null,
                                                     IQuerySearchFilter? searchFilter = null)
        : base(db, accessCheckerFacade, existingDataSetsInModel, paging, searchFilter)
    {
    }

    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        // The filter only composes an EF Core query. It runs when the result is enumerated, so
        // Where or paging calls added later are still translated into the same database query.
        var dataSetsQuery = _db.DataSets.Where(x => !x.IsDirect);
        return dataSetsQuery;
    }
}
