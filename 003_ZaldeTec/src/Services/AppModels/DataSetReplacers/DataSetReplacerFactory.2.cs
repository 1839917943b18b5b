/*
 * Builds the replacer that swaps one data set for another within an application. The per-call
 * arguments (application, current and target data set, user id) are combined with the database
 * context, services and localizer received through the constructor. Those dependencies are stored
 * once and handed to every replacer this factory creates, so all of them share the same instances.
 * The creation method is virtual, so a derived factory can return a different replacer type while
 * reusing the same stored dependencies.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

public class DataSetReplacerFactory : IDataSetReplacerFactory
{
    /// <summary>
    /// The fields are protected so derived factories can pass the same dependencies to their own
    /// replacer types.
    /// </summary>
    protected readonly ZaldeTecDatabaseContext _db;
    protected readonly ICalendarDataSetsService _calendarDataSetsService;
    protected readonly IDataSetsService _dataSetsService;
    protected readonly IModifyExpressionService _modifyExpressionService;
    protected readonly IDashboardItemFieldService _dashboardItemFieldService;
    protected readonly IDimensionFilterService _dimensionFilterService;
    protected readonly IStringLocalizer<DataSetsApiController> _dataSetLocalizer;

    public DataSetReplacerFactory(ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer)
    {
        _db = db;
        _calendarDataSetsService = calendarDataSetsService;
        _dataSetsService = dataSetsService;
        _modifyExpressionService = modifyExpressionService;
        _dashboardItemFieldService = dashboardItemFieldService;
        _dimensionFilterService = dimensionFilterService;
        _dataSetLocalizer = dataSetLocalizer;
    }

    /// <summary>
    /// Returns a new replacer on every call with nothing cached, so each replacer is bound to one
    /// current and target pair and one user id.
    /// </summary>
    public virtual IDataSetReplaceable CrateDataSetReplacer(Application application, DataSet currentDataSet, DataSet targetDataSet, string userId)
    {
        var result = new DataSetReplacer(application, currentDataSet, targetDataSet, userId, _db, _calendarDataSetsService, _dataSetsService, _modifyExpressionService, _dashboardItemFieldService, _dimensionFilterService, _dataSetLocalizer);
        return result;
    }
}
