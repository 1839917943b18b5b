/*
 * Swaps one data set for another inside an application's model under a serializable transaction.
 * It validates the identifiers, loads the application and both data sets with their fields, then
 * runs a replacer from a factory between subscriber notifications. The Started and Fixed
 * notifications run inside the transaction, so a failure there undoes the swap; Completed is sent
 * only after commit. Business exceptions raised during these stages become error results, and
 * other exceptions roll back and rethrow.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;

namespace ZaldeTec.Services;

public sealed partial class ModelService
{
    /// <summary>
    /// Checks run in a fixed order: missing application gives NotFound, a target already linked
    /// gives Error, a missing data set gives Error, and equal identifiers give Success without any
    /// notification. For example, with current and target both 5 and data set 5 already linked, the
    /// already-linked check returns Error before the equality check is reached.
    /// </summary>
    public async Task<IOperationResult> ReplaceDataSetAsync
        (int applicationId, int currentDataSetId, int targetDataSetId, string userId, CancellationToken cToken)
    {
        // Zero or negative identifiers throw here, before any transaction is opened.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined, nameof(applicationId), nameof(ReplaceDataSetAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(currentDataSetId, IdentifierType.Undefined, nameof(currentDataSetId), nameof(ReplaceDataSetAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(targetDataSetId, IdentifierType.Undefined, nameof(targetDataSetId), nameof(ReplaceDataSetAsync));
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);

        // Early returns inside the try below leave without committing; the finally block still
        // disposes the transaction.
        IDbContextTransaction transaction = await _transactionManager.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, cToken);
        IOperationResult result = null!;

        try
        {
            var app = await _appRepo.GetAppOrDefaultAsync(applicationId, cToken);
            if (app == null)
                return OperationResult.NotFound(new ApplicationNotFoundException(applicationId));

            // A target already linked to this application blocks the replacement.
            bool hasBeenAdded = await _db.ApplicationDataSets.AnyAsync
                (appDs => appDs.ApplicationId == applicationId && appDs.DataSetId == targetDataSetId, cToken);
            if (hasBeenAdded)
                return OperationResult.Error(new DataSetHasAlreadyBeenAddedException());

            // Fields are loaded eagerly along with each data set, and both data sets are passed to
            // the replacer.
            var currentDs = await _db.DataSets.Include(dataSet => dataSet.Fields).FirstOrDefaultAsync(dataSet => dataSet.Id == currentDataSetId, cToken);
            if (currentDs == null)
                return OperationResult.Error(new DataSetNotFoundException());

            var targetDs = await _db.DataSets.Include(dataSet => dataSet.Fields).FirstOrDefaultAsync(dataSet => dataSet.Id == targetDataSetId, cToken);
            if (targetDs == null)
                return OperationResult.Error(new DataSetNotFoundException());

            // If exchange is impossible, we should not notify anyone
            if (currentDataSetId == targetDataSetId)
                return OperationResult.Success();

            var storableHandler = _dataHandlersService.GetDefaultStorableHandler();

            var publisher = _publisherFactory.CreatePublisher();
            // Both subscribers are built with the same context this method saves through.
            publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, storableHandler, _logger));
            publisher.AddSubscriber(new ShadowRelationshipsActualizerSubscriber(_db, storableHandler, _logger));

            // The single message is reused; each later stage is a `with` copy that changes only
            // the stage.
            var dataSetReplacingInModelMessage = new DataSetReplacingInModelMessage
                (applicationId, currentDataSetId, targetDataSetId, EventStage.Started);

            // Holds the success result returned after the Completed notification; error paths
            // return their own result instead.
            result = OperationResult.Success();

            try
            {
                // 1) Notify Subscribers, that drafts/applied diagrams/explorers
                //    and model relationships are about to be deleted.
                //
                // Those Subscribers will try to drop tables or restore columns!
                // (Similar to how FKs work)
                await publisher.NotifySubscribersAsync(dataSetReplacingInModelMessage, cToken);

                // 2) Actually replacing Data Sets in model
                await _dataSetReplacersFactory.CrateDataSetReplacer
                    (app, currentDs, targetDs, userId)
                    .ReplaceDataSetAsync(cToken);

                // Saving before the Fixed notification means the subscribers run after the
                // replacement changes have been written.
                await _db.SaveChangesAsync(cToken);

                // 3) Notify Subscribers, that drafts/applied diagrams/explorers
                //    and model relationships are dropped.
                //
                // Those Subscribers will try to create tables
                // with shadow columns!
                await publisher.NotifySubscribersAsync
                    (dataSetReplacingInModelMessage with { ReplacingStage = EventStage.Fixed }, cToken);

                // Only after commit does control leave the inner try.
                await transaction.CommitAsync(cToken);
            }
            catch (BusinessException ex)
            {
                // A business error rolls back and returns an error result; Completed is not sent.
                await transaction.RollbackAsync(cToken);

                return OperationResult.Error(ex);
            }
            catch (Exception)
            {
                await transaction.RollbackAsync(cToken);

                throw;
            }

            // Completed is sent after commit, outside the inner try, so an exception here
            // propagates with the changes already committed.
            await publisher.NotifySubscribersAsync
                (dataSetReplacingInModelMessage with { ReplacingStage = EventStage.Completed }, cToken);

            return result;
        }
        finally
        {
            // Dispose runs on every path, including early returns and rethrown exceptions.
            if (transaction != null)
                await transaction.DisposeAsync();
        }
    }
}
