/*
 * Supplies the starting data-set query for the shared replace strategy base, keeping only data
 * sets that match the condition expression held in DataSetsConditionsHelper. The constructor
 * passes every argument to the base class unchanged.
 */
using System.Collections.Generic;
using System.Linq;

using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public class StrategyForDataSetsFromDwh : StrategyForGettingDataSetsForReplaceBase
{
    public StrategyForDataSetsFromDwh(ZaldeTecDatabaseContext db,
                                      IAccessCheckerFacade accessCheckerFacade,
                                      IEnumerable<int> existingDataSetsInModel,
                                      IQueryPaging? paging = null,
                                      IQuerySearchFilter? searchFilter = null)
        : base(db, accessCheckerFacade, existingDataSetsInModel, paging, searchFilter)
    {
    }

    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        // The helper value must be an expression tree, or this would not return an IQueryable.
        // That keeps the condition inside the EF Core query, so it becomes SQL.
        var dataSetsQuery = _db.DataSets.Where(DataSetsConditionsHelper.IsDataSetFromDwhExpression);
        return dataSetsQuery;
    }
}
