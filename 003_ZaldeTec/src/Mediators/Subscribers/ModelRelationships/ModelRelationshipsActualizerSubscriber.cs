/*
 * Deletes model relationships that point at removed data sets. HandleAsync passes only
 * DataSetsUpdatingInModelMessage on to the specific handler and ignores every other message type.
 * For a fixed-stage removal, the handler loads every relationship in the message's application
 * whose left or right field belongs to one of the data sets. It then marks those relationships for
 * removal on the injected database context.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

public sealed class ModelRelationshipsActualizerSubscriber: ISubscriber, ISpecificHandler<DataSetsUpdatingInModelMessage>
{
    private readonly ZaldeTecDatabaseContext _db;
    
    public ModelRelationshipsActualizerSubscriber(
        ZaldeTecDatabaseContext dbContext
    )
    {
        _db = dbContext;
    }
    
    public Task HandleAsync(IMessage message, CancellationToken cToken = new CancellationToken())
    {
        return message switch
        {
            DataSetsUpdatingInModelMessage actualizeObjectMessage => HandleSpecificMessageAsync(actualizeObjectMessage, cToken),
            _ => Task.CompletedTask
        };
    }
    
    public async Task HandleSpecificMessageAsync(DataSetsUpdatingInModelMessage message,
        CancellationToken cToken = default)
    {
        // Work is done only for the fixed stage of a removal that lists at least one id. Any other
        // stage or change type, or an empty id list, returns without a query.
        if (message.UpdatingStage == EventStage.Fixed && message.ChangeType == EventChangeType.Removed && message.DataSetIds.Any())
        {
            var applicationId = message.ApplicationId;
            var dataSetIds = new List<int>();
            // Duplicate ids are dropped before the Contains checks in the query, so ids 4, 4, 7
            // become 4, 7.
            dataSetIds.AddRange(message.DataSetIds.Distinct().ToArray());
            
            var relationships = await _db.ModelRelationshipsBase.Where(x =>
                x.ApplicationId == applicationId && (dataSetIds.Contains(x.RightField.EtlTableId) ||
                                                     dataSetIds.Contains(x.LeftField.EtlTableId))).ToListAsync(cToken);

            // RemoveRange only marks the loaded rows as deleted in the context's change tracker.
            // They leave the database when that context saves its changes.
            _db.RemoveRange(relationships);
        }
    }
}
