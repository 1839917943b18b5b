/*
 * Lets a caller start the shared replace strategy from one existing data-set id instead of a
 * sequence. The base query is all data sets, with no filter.
 */
using System.Linq;

using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public sealed class StrategyForOneDataSetInModel : StrategyForGettingDataSetsForReplaceBase
{
    /// <summary>
    /// The single id goes through ToArraySingleElement to fit the base constructor's sequence
    /// parameter.
    /// </summary>
    public StrategyForOneDataSetInModel(ZaldeTecDatabaseContext db,
                                        IAccessCheckerFacade accessCheckerFacade,
                                        int existingDataSetInModel,
                                        IQueryPaging? paging = null,
                                        IQuerySearchFilter? searchFilter = null)
        : base(db, accessCheckerFacade, existingDataSetInModel.ToArraySingleElement(), paging, searchFilter)
    {
    }


    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        // Unlike the other strategies, no condition is added here, so the query starts from every
        // row in DataSets.
        return _db.DataSets;
    }
}
