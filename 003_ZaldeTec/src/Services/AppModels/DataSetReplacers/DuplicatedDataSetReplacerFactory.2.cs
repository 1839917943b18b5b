/*
 * Plugs DuplicatedDataSetReplacer into the same creation path as DataSetReplacerFactory. The
 * constructor forwards every dependency to the base class unchanged, and the overridden creation
 * method builds the duplicated variant from the stored protected fields.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

public sealed class DuplicatedDataSetReplacerFactory : DataSetReplacerFactory
{
    public DuplicatedDataSetReplacerFactory(ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer) : base(db,
            calendarDataSetsService,
            dataSetsService,
            modifyExpressionService,
            dashboardItemFieldService,
            dimensionFilterService,
            dataSetLocalizer)
    {
    }

    /// <summary>
    /// Callers holding an IDataSetReplaceable or DataSetReplacerFactory reference get the
    /// alias-matching field update with no other changes, because this override is the only
    /// behaviour that differs from the base factory.
    /// </summary>
    public override IDataSetReplaceable CrateDataSetReplacer(Application application, DataSet currentDataSet, DataSet targetDataSet, string userId)
    {
        var result = new DuplicatedDataSetReplacer(application, currentDataSet, targetDataSet, userId, _db, _calendarDataSetsService, _dataSetsService, _modifyExpressionService, _dashboardItemFieldService, _dimensionFilterService, _dataSetLocalizer);
        return result;
    }
}
