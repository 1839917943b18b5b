/*
 * A replacer variant that overrides only the field-update step of DataSetReplacer and inherits the
 * rest unchanged. For each target field it looks for a current field with the same column alias.
 * For each match, it asks the expression service to rewrite formula text from the current data set
 * name to the target's, using the target field's id. Target fields with no matching alias are
 * skipped.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.DataSets;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.AppModels.DataSetReplacers;

public sealed class DuplicatedDataSetReplacer : DataSetReplacer
{
    public DuplicatedDataSetReplacer(Application application,
        DataSet currentDataSet,
        DataSet targetDataSet,
        string userId,
        ZaldeTecDatabaseContext db,
        ICalendarDataSetsService calendarDataSetsService,
        IDataSetsService dataSetsService,
        IModifyExpressionService modifyExpressionService,
        IDashboardItemFieldService dashboardItemFieldService,
        IDimensionFilterService dimensionFilterService,
        IStringLocalizer<DataSetsApiController> dataSetLocalizer) : base(application,
            currentDataSet,
            targetDataSet,
            userId,
            db,
            calendarDataSetsService,
            dataSetsService,
            modifyExpressionService,
            dashboardItemFieldService,
            dimensionFilterService,
            dataSetLocalizer)
    {
    }

    protected override async Task UpdateByFieldsAsync(DataSet currentDataset, DataSet targetDataset, CancellationToken cToken)
    {
        foreach (DataSetField newField in targetDataset.Fields)
        {
            // The alias match is ordinal and so case-sensitive: a target alias of "Amount" matches
            // "Amount" but not "amount".
            DataSetField? currentField = currentDataset.Fields.Find(f => f.ColumnAlias.Equals(newField.ColumnAlias, StringComparison.Ordinal));
            if (currentField != null)
            {
                // The two alias arguments are equal because of the match above, so only the data
                // set name and the field id differ between the old and new references.
                IOperationResult operationResult = await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(currentField.ColumnAlias, newField.ColumnAlias, currentDataset.Name, targetDataset.Name, newField.Id, null, cToken);
                if (operationResult.Status == StatusOperation.Error)
                {
                    // Throws on the first error and ends the loop; rewrites already made for
                    // earlier fields are not undone by this method.
                    throw operationResult.Exception!;
                }
            }
        }
    }
}
