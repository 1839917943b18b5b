/*
 * Moves a section-access table from one application to another inside a transaction. Any table the
 * target application already has is removed first: its data-warehouse storage, then its repository
 * row. The source application's table row is then re-pointed to the target application id rather
 * than duplicated. A lookup status other than Success or Error skips that step, so a missing table
 * on either side is not an error.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Caching.Distributed;
using ZaldeTec.Authentication;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Patterns.Factory;
using ZaldeTec.DataWarehouseConnectionHandlers;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.ServiceModels.RequestModels.SectionAccess;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.SectionAccess;

public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
{
    public async Task<IOperationResult> CopyAsync(int sourceApplicationId,
                                                  int targetApplicationId,
                                                  CancellationToken cToken)
    {
        // Stays null when no transaction is started here, in which case this method neither
        // commits nor disposes one.
        IDbContextTransaction? _transaction = null!;
        try
        {
            _transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
            // Looks up the table of the target application, the one about to be replaced.
            var sourceTable = await GetAsync(targetApplicationId, cToken);
            if (sourceTable.Status == StatusOperation.Error)
            {
                return OperationResult.Error(sourceTable.Exception!);
            }
            if (sourceTable.Status == StatusOperation.Success)
            {
                var targetApplicationTableId = sourceTable.Result!.Id;
                // Any exception from the warehouse storage cleanup is discarded, so the repository
                // delete still runs when that cleanup fails.
                try
                {
                    var _dataConnectionHandler = await _dataConnectionHandlerFactory.CreateDataWarehouseConnectionHandlerAsync();
                    await _dataConnectionHandler.DeleteDataWarehouseEtlTableStorageAsync(targetApplicationTableId, cToken);
                }
                catch (Exception)
                {
                }
                var deleteResponse = await _sectionAccessTableRepository.DeleteByIdAsync(targetApplicationTableId, cToken);
                if (deleteResponse.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(deleteResponse.Exception!);
                }
            }
            // For example, copying from application 1 to application 2 deletes application 2's
            // table, then updates application 1's table row to ApplicationId 2.
            var sourceTableResponse = await GetAsync(sourceApplicationId, cToken);
            if (sourceTableResponse.Status == StatusOperation.Error)
            {
                return OperationResult.Error(sourceTableResponse.Exception!);
            }
            if (sourceTableResponse.Status == StatusOperation.Success)
            {
                var updateResponse = await _sectionAccessTableRepository.UpdateAsync
                (
                    sourceTableResponse.Result!.Id,
                    new UpdateSectionAccessTableRepositoryModel
                    {
                        ApplicationId = targetApplicationId,
                    },
                    cToken
                );
                if (updateResponse.Status == StatusOperation.Error)
                {
                    return OperationResult.Error(updateResponse.Exception!);
                }
            }
            // Each early error return skips this commit. Disposing the uncommitted EF Core
            // transaction in finally then rolls back the earlier delete.
            if (_transaction != null)
            {
                await _transaction!.CommitAsync(cToken);
            }
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
        finally
        {
            if (_transaction != null)
            {
                await _transaction!.DisposeAsync();
            }
        }
    }
}
