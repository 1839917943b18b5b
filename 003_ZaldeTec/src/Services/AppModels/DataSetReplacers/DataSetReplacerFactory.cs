/*
 * Builds objects that replace one data set with another inside an application. The factory
 * receives the database context, the data set, calendar, expression, dashboard field and dimension
 * filter services, the session manager and the localizer once through its constructor. It then
 * combines them with the per-call application, current data set, target data set and user id into
 * a new replacer. Its fields are protected and its create method is virtual, so a derived factory
 * can build a different replacer from the same dependencies.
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

public class DataSetReplacerFactory : IDataSetReplacerFactory
{
    /// <summary>
    /// Protected so that subclasses can pass these same instances to the replacer type they build.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext _db;
    protected readonly ICalendarDataSetsService _calendarDataSetsService;
    protected readonly IDataSetsService _dataSetsService;
    protected readonly IModifyExpressionService _modifyExpressionService;
    protected readonly IDashboardItemFieldService _dashboardItemFieldService;
    protected readonly IDimensionFilterService _dimensionFilterService;
    protected readonly IUserSessionManager _userSessionManager;
    protected readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;

    public DataSetReplacerFactory(
        ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IUserSessionManager userSessionManager,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer)
    {
        _db = db;
        _calendarDataSetsService = calendarDataSetsService;
        _dataSetsService = dataSetsService;
        _modifyExpressionService = modifyExpressionService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _dimensionFilterService = dimensionFilterService;
        _userSessionManager = userSessionManager;
        _dataSetLocalizer = dataSetLocalizer;
    }

    /// <summary>
    /// Each call returns a new replacer, so state is not shared between replacements. No argument
    /// is checked here, and null values are passed on as given.
    /// </summary>
    public virtual IDataSetReplaceable CrateDataSetReplacer(
        Database.Entities.Application application,
        DataSet currentDataSet,
        DataSet targetDataSet,
        string userId)
    {
        // Arguments are positional and must follow the order of the replacer's constructor.
        return new DataSetReplacer(application, currentDataSet, targetDataSet, userId, _db, _calendarDataSetsService, _dataSetsService, _modifyExpressionService, _dashboardItemFieldService, _dimensionFilterService, _userSessionManager, _dataSetLocalizer);
    }
}
