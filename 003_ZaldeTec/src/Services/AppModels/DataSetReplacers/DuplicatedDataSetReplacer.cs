/*
 * Replaces a data set with its duplicate by filling in two steps of the base replacer. It rewrites
 * formula references for each target field, then points calendar data sets at the matching target
 * field. Fields are paired only when their column aliases are equal, and target fields with no
 * partner are skipped. Calendar edits are only marked on the context and are not saved here.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.Interfaces.RepositoryService.Filters;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

public sealed class DuplicatedDataSetReplacer : DataSetReplacerBase
{
    public DuplicatedDataSetReplacer(Application application, DataSet currentDataSet, DataSet targetDataSet,
        string userId, ZaldeTecDatabaseContext db, ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService, IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService, IDimensionFilterService dimensionFilterService,
        IUserSessionManager userSessionManager, IStringLocalizer<DataSetsApiController> dataSetLocalizer) : base(
        application, currentDataSet, targetDataSet, userId, db, calendarDataSetsService, dataSetsService,
        modifyExpressionService, dashboardItemFieldService, dimensionFilterService, userSessionManager,
        dataSetLocalizer)
    {
    }

    protected override async Task UpdateByFieldsAsync(DataSet currentDataset, DataSet targetDataset,
        CancellationToken cToken)
    {
        foreach (var newField in targetDataset.Fields)
        {
            // Find returns the first field whose alias equals the new one, or null.
            var fieldToReplaceIn = currentDataset.Fields.Find(f => f.ColumnAlias.Equals(newField.ColumnAlias));
            if (fieldToReplaceIn != null)
            {
                // The two aliases passed are always equal because of the match, so the data set
                // names and the new field's id are what differ.
                var opResult =  await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(
                    fieldToReplaceIn.ColumnAlias, newField.ColumnAlias, currentDataset.Name,
                    targetDataset.Name, newField.Id, cancellationToken: cToken);

                // Only an Exception status stops the loop, and a missing exception object becomes
                // a generic one.
                if (opResult.Status == Core.Operations.StatusOperation.Exception)
                {
                    throw opResult.Exception ?? 
                          new Exception("An error occurred, when update formula text in expressions.");
                }
            }
        }
    }

    protected override Task UpdateCalendarsAsync(IEnumerable<DataSet> calendars,
        DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        foreach (var calendar in calendars)
        {
            if (TryGetReplaceFieldForCalendar(calendar, currentDataset, targetDataset, out var newField))
            {
                // First throws if no parameter is named exactly "FieldId", since the comparison is
                // ordinal and case-sensitive.
                calendar.Parameters.First(x => string.Equals(x.Name, "FieldId", StringComparison.Ordinal)).Value =
                    newField.Id.ToString();
                // This only marks the calendar as modified, and saving is left to the caller.
                _db.Update(calendar);
            }
        }

        // All the work is synchronous, so a completed task is returned.
        return Task.CompletedTask;
    }
}
