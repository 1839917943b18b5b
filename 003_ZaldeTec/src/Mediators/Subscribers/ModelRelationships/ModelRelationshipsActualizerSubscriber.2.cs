/*
 * Deletes the model relationships that point at removed data sets, once a data-set removal message
 * reaches its fixed stage. HandleAsync filters incoming messages by type and forwards matching
 * ones to HandleSpecificMessageAsync. That method queries the injected database context and marks
 * the matching relationships as deleted; the rows leave the database when that context's changes
 * are saved.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Messages;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

public sealed class ModelRelationshipsActualizerSubscriber : ISubscriber, ISpecificHandler<DataSetsUpdatingInModelMessage>
{
    private readonly ZaldeTecDatabaseContext _db;

    public ModelRelationshipsActualizerSubscriber(ZaldeTecDatabaseContext dbContext)
    {
        _db = dbContext;
    }

    public Task HandleAsync(IMessage message, CancellationToken cToken = default)
    {
        // Other message types complete at once and do no work.
        if (message is DataSetsUpdatingInModelMessage specificMessage)
            return HandleSpecificMessageAsync(specificMessage, cToken);
        return Task.CompletedTask;
    }

    public async Task HandleSpecificMessageAsync(DataSetsUpdatingInModelMessage message, CancellationToken cToken = default)
    {
        // All three conditions must hold: a Removed change at another stage, or an empty id list,
        // skips the query entirely.
        var shouldRemove = message.UpdatingStage == EventStage.Fixed
            && message.ChangeType == EventChangeType.Removed
            && message.DataSetIds.Any();

        if (shouldRemove)
        {
            var applicationId = message.ApplicationId;
            var dataSetIds = new List<int>();
            // Distinct drops repeated ids so each appears once in the list that EF turns into an
            // SQL IN clause.
            dataSetIds.AddRange(message.DataSetIds.Distinct());

            // A relationship matches when either its left or its right field belongs to a removed
            // table, limited to the message's application.
            var modelRelationships = await _db.ModelRelationshipsBase.Where(x =>
                x.ApplicationId == applicationId
                && (dataSetIds.Contains(x.RightField.EtlTableId) ||
                dataSetIds.Contains(x.LeftField.EtlTableId))).ToListAsync(cToken);

            _db.RemoveRange(modelRelationships);
        }
    }
}
