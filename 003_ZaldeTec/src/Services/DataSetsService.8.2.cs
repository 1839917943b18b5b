/*
 * Lists the data sets an application can switch to, and syncs a data set's stored field rows with
 * an edited field list. Listing loads the application's linked data set. If that set is direct and
 * not file based, it returns the other data sets of the same source; otherwise it returns every
 * non-direct or file-based data set the user may read. Each outcome writes a security audit
 * record. Field sync removes stored fields that are absent from the input, updates matching ones
 * after rewriting the expressions that reference them, and adds new ones, without saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Helpers.Data;
using ZaldeTec.Core.Operations;
using ZaldeTec.Helpers.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Identity;
using ZaldeTec.ModifyExpression.ISum.Transformer;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.SerializationTypes.Requests.DataSet;
using ZaldeTec.SerializationTypes.Requests.Node;
using ZaldeTec.SerializationTypes.Responses.Common;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.SqlTransformer;
using ZaldeTec.SqlTransformer.Models;
using ZaldeTec.Utils.BackgroundTasks;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.ETL;
using ZaldeTec.ViewModels.ETL.Transformation;
using ZaldeTec.ViewModels.RepoModels;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    public async Task<IOperationResult<DataBodyResponse<List<ReplaceDataSetResponse>>>> GetAllAsync(Guid appId, ClaimsPrincipal user,
        CancellationToken cancellationToken)
    {
        try
        {
            var application = await _appRepo.GetAppAsync(appId, cancellationToken);

            // Only the first link row for the application is used; with no row the data set is
            // null and the not-found branch runs.
            var dataSet = (await _db.ApplicationDataSets
                    .Include(applicationDataSet => applicationDataSet.DataSet)
                    .ThenInclude(dataSet => dataSet.DataSource)
                    .ThenInclude(dataSource => dataSource.DataSets)
                    .Include(dataSet => dataSet.DataSet.Fields)
                    .FirstOrDefaultAsync(f => f.ApplicationId == application.Id, cancellationToken))?.DataSet;

            var result = DataBodyResponse.Create(new List<ReplaceDataSetResponse>());
            if (dataSet != null)
            {
                // A direct database-backed set can only be swapped for sets of its own data
                // source, with hidden ones excluded.
                if (dataSet.IsDirect && dataSet.DataSource.Category != DataSourceCategory.Files)
                    result.Data = _mapper.Map<List<ReplaceDataSetResponse>>(dataSet.DataSource.DataSets.Where(x => x.Type != EtlTableType.HiddenData));
                else
                {
                    // Hidden sets are excluded here too, and the read-permission filter below
                    // narrows this query further.
                    var query = _db.DataSets.Where(w => !w.IsDirect || w.DataSource.Category == DataSourceCategory.Files)
                        .Where(w => w.Type != EtlTableType.HiddenData)
                        .Include(x => x.Fields);

                    var resources = await _resourceService.GetAccessibleResources(user, ResourceType.DataSet, query, ZaldeTecOperations.Read, cancellationToken);

                    var dataSets = await resources.AsNoTracking().ToListAsync(cancellationToken);
                    
                    result.Data = _mapper.Map<List<ReplaceDataSetResponse>>(dataSets);
                }

                // The audit names the application's current data set, not the returned list.
                await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetLoad, ImportanceLevel.Normal,
                    "DataSet", dataSet.Name,
                    dataSet.Id.ToString(), null, "Success", $"Received all datasets for application (appId: {application.ExternalId})");
                
                return OperationResult.Success(result);
            }

            // Reached only when the application has no linked data set, and logged at critical
            // importance.
            await _auditService.AddSecurityAuditRecordAsync(SecurityLoggableAction.DataSetLoad, ImportanceLevel.Critical,
                "DataSet",
                null, null, null, "Failed", "DataSet is not found");

            return OperationResult.NotFound(new Exception($"{_dataSetLocalizer["DataSetNotFound"]}:"),
                (DataBodyResponse<List<ReplaceDataSetResponse>>)null);
        }
        catch (Exception ex)
        {
            // Any exception, including one from the lookups, is audited and returned as an error
            // result instead of being rethrown.
            await _auditService.AddSecurityAuditRecordErrorAsync(SecurityLoggableAction.DataSetLoad,
                "DataSet", null, null, null,
                ex.Message);

            return OperationResult.Error<DataBodyResponse<List<ReplaceDataSetResponse>>>(ex);
        }
    }
    
    /// <summary>
    /// When the data source changed, fields are matched by ColumnName; otherwise by ColumnAlias.
    /// oldDataSetName lets the expression rewrite find formulas written against the previous name.
    /// </summary>
    private async Task<IOperationResult> UpdateInputDataSetFieldsAsync(DataSetViewModel dataSetInput, DataSet sourceDataSet,
        bool areDataSourcesDifferent,
        CancellationToken cancellationToken, string oldDataSetName)
    {
        var dataSetId = sourceDataSet.Id;

        var dataSetFields = await _db.DataSetFields
            .Where(w => w.EtlTableId == dataSetId)
            .ToArrayAsync(cancellationToken);

        // Worked example with the same source: stored aliases A and B with input aliases A and C
        // removes B, updates A and adds C. This deferred query runs in the loop below.
        var SourceDataSetFields = areDataSourcesDifferent
            ? dataSetFields.Where(f => !dataSetInput.Fields.Select(x => x.ColumnName)
                .Contains(f.ColumnName))
            : dataSetFields.Where(f => !dataSetInput.Fields.Select(x => x.ColumnAlias)
                .Contains(f.ColumnAlias));

        foreach (var removableField in SourceDataSetFields)
        {
            _db.Remove(removableField);
        }

        foreach (var field in dataSetInput.Fields)
        {
            // Even with the same source, a field whose column name passes IsDatabaseSource is
            // matched by name rather than alias.
            var isDbSource = areDataSourcesDifferent || IsDatabaseSource(field.ColumnName);

            var sourceField = isDbSource
                ? dataSetFields.FirstOrDefault(c => c.ColumnName == field.ColumnName)
                : dataSetFields.FirstOrDefault(c => c.ColumnAlias == field.ColumnAlias);

            if (sourceField is not null)
            {
                // Expressions are rewritten before the alias changes, because they still hold the
                // old alias. A failure returns at once, leaving earlier removals and updates
                // staged but unsaved.
                var result = await _modifyExpressionService.UpdateFormulaTextInExpressionsAsync(
                    sourceField.ColumnAlias, field.ColumnAlias, oldDataSetName, dataSetInput.Name, sourceField.Id, cancellationToken: cancellationToken);

                if (result.Status == StatusOperation.Failure)
                {
                    return result;
                }

                sourceField.ColumnAlias = field.ColumnAlias;
                sourceField.FieldType = field.FieldType;
                sourceField.DataType = field.DataType;

                _db.Update(sourceField);
            }
            else
            {
                // An input field with no stored match becomes a new row of this data set.
                _db.DataSetFields.Add(new DataSetField
                {
                    EtlTableId = dataSetId,
                    ColumnName = field.ColumnName,
                    ColumnAlias = field.ColumnAlias,
                    FieldType = field.FieldType,
                    DataType = field.DataType
                });
            }
        }

        // Success only means the changes are staged on the context; nothing is saved here.
        return OperationResult.Success();
    }
}
