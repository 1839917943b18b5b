/*
 * Supplies the base query for data sets that may replace a data set already in a model, for
 * applications that use the new query builder. It keeps only data sets whose IsDirect flag is
 * false. The access checker, existing model data sets, paging and search filter are passed
 * unchanged to the base class.
 */
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;



/// <summary>
/// Реализация стратегии получения ДС для его замены на существующий в модели ДС.
/// </summary>
public sealed class StrategyForApplicationUsedNewQueryBuilder : StrategyForGettingDataSetsForReplaceBase
{
    #region Constructors

    public StrategyForApplicationUsedNewQueryBuilder
    (
        ZaldeTecDatabaseContext db,
        IAccessCheckerFacade accessCheckerFacade,
        IEnumerable<int> existingDataSetsInModel,
        IQueryPaging? paging = null,
        IQuerySearchFilter? searchFilter = null
    ) :
        base(db, accessCheckerFacade, existingDataSetsInModel, paging, searchFilter) { }
    
    #endregion


    #region Methods
    #region Protected

    /// <summary>
    /// Only data sets with IsDirect false are returned. The query stays unexecuted so that later
    /// filters can still be added to it.
    /// </summary>
    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting() => _db.DataSets.Where(x => x.IsDirect == false);

    #endregion
    #endregion
}
