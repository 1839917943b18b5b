using ZaldeTec.Core.Enums;

namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

public interface IQueryQueueService
{
    /// <summary>
    /// Creates new queue of commands for cancel queries.<br />
    /// Each <see cref="ActionCommand{TDBCommand}"/> takes id for own query that can be killed from
    /// queries queues that aggregated by other methods from each unique <see cref="ActionCommand{TDBCommand}"/>
    /// </summary>
    /// <returns>Query group id</returns>
    Guid CreateQueryGroup();
    
    /// <summary>
    /// Creates new query record in the group and returns new query id. if any query record is not exists - creates new one
    /// </summary>
    Guid CreateQueryRecord(Guid queriesGroupId, DMSType DMSTypeInstance, string connectionString);

    /// <summary>
    /// Groups vanish after KillQueries or once all their queries are removed.
    /// </summary>
    bool IsQueriesGroupRegistered(Guid queriesGroupId);
    
    bool IsDMSQueueRegistered(Guid queriesGroupId, DMSType DMSType, string connectionString);

    bool IsQueryRegistered(Guid queryId);

    /// <summary>
    /// True for ids never created and for ids already removed or killed.
    /// </summary>
    bool IsQueryUnregistered(Guid queryId);

    /// <summary>
    /// Kills queries of queries queues group
    /// </summary>
    /// <returns>Total queries killed</returns>
    int KillQueries(Guid queriesGroupId);
}
