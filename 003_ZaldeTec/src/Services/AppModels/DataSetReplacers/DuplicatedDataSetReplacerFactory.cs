/*
 * Derives from the data set replacer factory and changes only which replacer it creates. It hands
 * the same dependencies and per-call arguments to a DuplicatedDataSetReplacer. Anything that holds
 * the base type or the interface gets that replacer without changing its calling code.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;
using ZaldeTec.Services.RepositoryService;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

public sealed class DuplicatedDataSetReplacerFactory: DataSetReplacerFactory
{
    /// <summary>
    /// Passes every dependency unchanged to the base constructor and adds no state of its own.
    /// </summary>
    public DuplicatedDataSetReplacerFactory(
        ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IUserSessionManager userSessionManager,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer) : base(db, calendarDataSetsService, dataSetsService, modifyExpressionService, dashboardItemFieldService, dimensionFilterService, userSessionManager, dataSetLocalizer)
    {
    }

    /// <summary>
    /// Overrides the base method, so calls through the base type or the interface return a
    /// DuplicatedDataSetReplacer.
    /// </summary>
    public override IDataSetReplaceable CrateDataSetReplacer(
        Database.Entities.Application application,
        DataSet currentDataSet,
        DataSet targetDataSet,
        string userId)
    {
        return new DuplicatedDataSetReplacer(application, currentDataSet, targetDataSet, userId, _db, _calendarDataSetsService, _dataSetsService, _modifyExpressionService, _dashboardItemFieldService, _dimensionFilterService, _userSessionManager, _dataSetLocalizer);
    }
}
