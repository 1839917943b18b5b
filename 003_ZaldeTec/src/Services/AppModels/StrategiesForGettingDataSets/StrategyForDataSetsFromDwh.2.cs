/*
 * Supplies the base query for data sets that may replace a data set already in a model, limited to
 * data sets that come from DWH tables. All constructor arguments go straight to the base class.
 * The only behaviour specific to this class is the DWH filter on the starting query.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.AppModels.StrategiesForGettingDataSets;

/// <summary>
/// Реализация стратегии получения ДС для его замены на существующий в модели ДС.
/// Только ДС из таблиц DWH.
/// </summary>
public class StrategyForDataSetsFromDwh : StrategyForGettingDataSetsForReplaceBase
{
    #region Constructors

    public StrategyForDataSetsFromDwh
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
    /// The condition is a shared expression passed to Where on the IQueryable, so it becomes part
    /// of the database query rather than being run in memory.
    /// </summary>
    protected override IQueryable<DataSet> CreateBaseQueryForDataSetsGetting() => _db.DataSets.Where(DataSetsConditionsHelper.IsDataSetFromDwhExpression);

    #endregion
    #endregion
}
