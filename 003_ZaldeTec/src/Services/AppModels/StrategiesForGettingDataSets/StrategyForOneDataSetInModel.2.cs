/*
 * Narrows the replacement lookup to one data set already in the model by wrapping its id in a
 * one-element collection for the base class.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

public sealed class StrategyForOneDataSetInModel : StrategyForGettingDataSetsForReplaceBase
{
    public StrategyForOneDataSetInModel(ZaldeTecDatabaseContext db, IAccessCheckerFacade accessCheckerFacade, int existingDataSetInModel, IQueryPaging? paging = null, IQuerySearchFilter? searchFilter = null) 
        : base(db, accessCheckerFacade, existingDataSetInModel.ToArraySingleElement(), paging, searchFilter)
    {
    }

    /// <summary>
    /// Every data set counts as possible here; the base class reads only their ids, while paging,
    /// search and access checks apply to its other query.
    /// </summary>
    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting()
    {
        return _db.DataSets;
    }
}
