/*
 * Deletes data sets by id and duplicates lists of data sets, turning failures into operation
 * results instead of throwing. Deletion loads the requested sets with their fields, transfer job
 * infos and logs, checks delete access for the whole batch, then deletes each set in turn. Bulk
 * duplication runs the inner copy inside a transaction it opens only when none already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Extensions;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Services;

public sealed partial class DataSetsService : IDataSetsService
{
    public async Task<IOperationResult> DeleteDataSetsAsync(int[] dataSetIds, bool needAudit = true, CancellationToken cToken = default)
    {
        try
        {
            // Ids with no matching row are skipped silently, and a repeated id still loads its set
            // once.
            var dataSets = await _db.DataSets
                .Include(s => s.Fields)
                .Include(d => d.DataTransferJobInfos).ThenInclude(d => d.DataTransferLogs)
                .Where(ds => dataSetIds.Contains(ds.Id)).ToListAsync(cToken);

            // Reached when the id array is empty or when none of the ids match.
            if (!dataSets.Any())
                return OperationResult.NotFound(_localizer["DataSetIsNotFound"].ToString());

            // Access is checked over the whole batch before anything is deleted, so a false result
            // stops deletion of every set.
            var hasAccess = await _accessCheckerFacade.CheckAllAccessResourcesAsync<DataSet, int>(dataSets, AllowOperationType.Delete, cToken);

            if (!hasAccess)
                return OperationResult.AccessDenied();

            foreach (var dataSet in dataSets)
                await DeleteDataSetNoAccessCheckAsync(dataSet, needAudit, cToken);

            return OperationResult.Success();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occured while deleting DataSets");

            return OperationResult.Error<string>(e);
        }
    }

    public async Task<IOperationResult<BulkDuplicateDataSetsResult>> BulkDuplicateAsync(IReadOnlyList<DataSet> dataSets, string ownerId,
        CancellationToken cToken = default)
    {
        try
        {
            // When no transaction is returned, the work is neither committed nor disposed here.
            var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

            try
            {
                var result = await BulkDuplicateInnerAsync(dataSets, ownerId, cToken);

                // Commit runs only after the inner copy returns without throwing; an exception
                // skips it and goes straight to the finally block.
                if (transaction != null)
                    await transaction.CommitAsync(cToken);

                return OperationResult.Success(result);
            }
            finally
            {
                if (transaction != null)
                    await transaction.DisposeAsync();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);

            return OperationResult.Error<BulkDuplicateDataSetsResult>(e);
        }
    }
}
