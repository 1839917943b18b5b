using System.Collections.Concurrent;
using ClickHouse.Client;
using ClickHouse.Client.ADO;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;
using ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;
using ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

namespace ZaldeTec.DataHandlers.QueriesCancellation;

/// <summary>
/// Сервис для работы с отменой запросов к DMS. Основным объектом является QueriesQueues.<br />
/// Он хранит словарь с ключом QueriesGroupId, в котором хранятся очереди словарей с ключом DMSType
/// и в котором хранятся для каждого DMSType неограниченная очередь Id с названием QueryId. <br />
/// В каждый <see cref="ActionCommand{TDBCommand}"/> передается действие очистки
/// очереди методом <see cref="RemoveQueryFromQueues"/><br /><br /> 
/// При поступлении нового запрос на одну и ту же DMS, кладет query в существующую очередь
/// Таким образом обеспечивается параллелизм обработки поступающих запросов
/// Также запросы можно убивать целыми группами.
/// <list type="number">
///     <item>
///         Если нужно убрать запрос из очереди то следует сделать Dispose для <see cref="ActionCommand{TDBCommand}"/>
/// он взаимодействует с тем что возвращает метод <see cref="RemoveQueryFromQueues"/>
/// </item>
/// <item>
/// Для отмены сразу всех запросов в группе следует вызвать метод <see cref="KillQueries"/>
/// передавая инициализированное значение QueryGroupId
/// </item>
/// </list>
/// </summary>
[Obsolete("Use CancellableClickHouseCommandRegistrationHelper")]
// must register as singleton
public sealed class QueryCancellationQueueService :
    IQueryCancellationQueueService,
    ICancellationTokenRegistrator
{
    /// <summary>
    /// Group id maps to one list of query ids per (DMS type, connection string) pair; the lists
    /// themselves are plain List and are only safe to touch under _lock.
    /// </summary>
    private readonly ConcurrentDictionary<Guid,
            ConcurrentDictionary<(DMSType DMSTypeInstance, string ConnectionString), List<Guid>>>
        _queriesQueues = new();

    /// <summary>
    /// One group per request token, so every command created with the same token lands in the same
    /// group and is killed together.
    /// </summary>
    private readonly ConcurrentDictionary<CancellationToken, Guid> _cancellationTokensQueryGroups = new ();
    private readonly IQueriesKillersFactory _queriesKillersFactory;
    private readonly ILogger<QueryCancellationQueueService> _logger;
    private readonly object _lock = new();

    public QueryCancellationQueueService(
        IQueriesKillersFactory queriesKillersFactory,
        ILogger<QueryCancellationQueueService> logger)
    {
        _queriesKillersFactory = queriesKillersFactory;
        _logger = logger;
    }

    /// <summary>
    /// The query id is generated here and set on the command, so the server sees the same id that
    /// KILL QUERY later matches on.
    /// </summary>
    public ActionCommand<ClickHouseCommand> CreateCancellableCommand(
        Guid queryGroupId,
        IClickHouseConnection clickHouseConnection)
    {
        Guid queryId;
        
        lock (_lock)
        {
            if (clickHouseConnection is null)
            {
                throw new ArgumentNullException(nameof(clickHouseConnection));
            }

            queryId =
                CreateQueryRecord(queryGroupId, DMSType.ClickHouse, clickHouseConnection.ConnectionString);

            var cc = clickHouseConnection.CreateCommand();

            cc.QueryId = queryId.ToString();

            var actionCommand = new ActionCommand<ClickHouseCommand>(cc,
                RemoveQueryFromQueues);

            return actionCommand;
        }

        // Captures queryId so disposing the returned command removes exactly this query from
        // tracking.
        void RemoveQueryFromQueues(ClickHouseCommand _)
        {
            this.RemoveQueryFromQueues(queryId);
        }
    }

    public ActionCommand<ClickHouseCommand> CreateCancellableCommand(
        CancellationToken cancellationToken,
        IClickHouseConnection clickHouseConnection)
    {
        // A default token can never be cancelled, so the command is returned untracked and
        // disposing it does nothing.
        if (cancellationToken == default)
        {
            _logger.LogInformation("Attempt to register cancellable command without cancellation token");

            // no group - no reference to manipulate group queue
            return new ActionCommand<ClickHouseCommand>(
                clickHouseConnection.CreateCommand());
        }

        // Reuses the group already bound to this token; otherwise a new group and a cancel
        // callback are registered first.
        if (_cancellationTokensQueryGroups.TryGetValue(cancellationToken, out var queryGroupId))
        {
            return CreateCancellableCommand(queryGroupId, clickHouseConnection);
        }

        queryGroupId = RegisterCancellationToken(cancellationToken);

        return CreateCancellableCommand(queryGroupId, clickHouseConnection);
    }

    public Guid CreateQueryGroup()
    {
        lock (_lock)
        {
            var newQueryGroupId = Guid.NewGuid();
            _queriesQueues[newQueryGroupId] = new();
            return newQueryGroupId;
        }
    }

    /// <summary>
    /// An unknown group id is not rejected: a group is created on the fly with this query as its
    /// first entry.
    /// </summary>
    public Guid CreateQueryRecord(
        Guid queriesGroupId,
        DMSType DMSTypeInstance,
        string connectionString)
    {
        lock (_lock)
        {
            var newQueryId = Guid.NewGuid();

            if (!_queriesQueues.TryGetValue(queriesGroupId, out var dmsQueriesQueues))
            {
                dmsQueriesQueues = new()
                {
                    [(DMSTypeInstance, connectionString)] = new()
                    {
                        newQueryId
                    }
                };

                _queriesQueues.TryAdd(queriesGroupId, dmsQueriesQueues);
            }
            else
            {
                // Same DMS type and connection string share one list, so one killer call per
                // server covers all of the group's queries there.
                var queue = dmsQueriesQueues.GetOrAdd((DMSTypeInstance, connectionString), _ => new());

                queue.Add(newQueryId);
            }

            return newQueryId;
        }
    }

    public bool IsQueriesGroupRegistered(Guid queriesGroupId)
        => _queriesQueues.ContainsKey(queriesGroupId);

    public bool IsDMSQueueRegistered(Guid queriesGroupId, DMSType DMSType, string connectionString)
    {
        return _queriesQueues.TryGetValue(queriesGroupId, out var dmsQueues)
            && dmsQueues.ContainsKey((DMSType, connectionString));
    }

    public bool IsQueryRegistered(Guid queryId)
    {
        return !IsQueryUnregistered(queryId);
    }

    /// <summary>
    /// Linear scan over every group and list; cost grows with the number of tracked queries.
    /// </summary>
    public bool IsQueryUnregistered(Guid queryId)
    {
        // do not expect huge data
        return !_queriesQueues.Values.Any(dmsqs => dmsqs.Values.Any(q => q.Contains(queryId)));
    }

    /// <summary>
    /// Returns 0 for an unknown or already killed group, so a second call for the same group is
    /// harmless.
    /// </summary>
    public int KillQueries(Guid queriesGroupId)
    {
        lock (_lock)
        {
            _logger.LogInformation("Kill query group {QueryGroup} started", queriesGroupId);

            if (!_queriesQueues.TryGetValue(queriesGroupId, out var groupQueues))
            {
                return 0;
            }

            var totalKilled = 0;

            foreach (var key in groupQueues.Keys)
            {
                // A fresh killer (and connection) per server key, closed by using at the end of
                // each iteration.
                using var queryKiller = _queriesKillersFactory.GetQueriesKillerOrDefault(key.DMSTypeInstance, key.ConnectionString);

                // A DMS type with no killer aborts the whole group; keys after it are not killed
                // and the group stays registered.
                if (queryKiller == null)
                {
                    throw new ArgumentException(
                        $"Cannot find QueryKiller from fabric {nameof(_queriesKillersFactory)} for parameter {key}");
                }

                if (!groupQueues.TryGetValue(key, out var queryQueue))
                {
                    continue;
                }

                var queueQueriesIds = groupQueues[key];

                totalKilled += queryKiller.KillQueries(queueQueriesIds.ToArray());

                // Removing the key while enumerating is allowed for ConcurrentDictionary and does
                // not break the foreach.
                groupQueues.Remove(key, out _);
            }

            // The group is dropped afterwards, so later disposal of its commands finds nothing to
            // remove.
            _queriesQueues.Remove(queriesGroupId, out _);

            _logger.LogInformation("Kill query group {QueryGroup} end. Total queries killed checksum: {TotalKilledCheckSum}", queriesGroupId, totalKilled);

            return totalKilled;
        }
    }

    /// <summary>
    /// Returns the default Guid for a default token; callers get no group in that case.
    /// </summary>
    public Guid RegisterCancellationToken(CancellationToken cToken)
    {
        // token not needed or we only can kill by specific queries without queue
        if (cToken == default)
        {
            return default;
        }

        if (_cancellationTokensQueryGroups.TryGetValue(cToken, out var queryGroup))
        {
            return queryGroup;
        }
        
        var newQueryGroupId = CreateQueryGroup();

        // The callback runs when the token is cancelled, or at once on this thread if it is
        // already cancelled, before the token is added to the map below.
        cToken.Register(
            () =>
            {
                // Kills the group first, then forgets the token; if removal fails the callback
                // throws out of Cancel().
                KillQueries(newQueryGroupId);

                // remove token description after use
                if (!_cancellationTokensQueryGroups.Remove(cToken, out _))
                {
                    throw new ArgumentException($"Try to remove token {cToken} when it didn't registered!");
                }
            });

        _cancellationTokensQueryGroups.TryAdd(cToken, newQueryGroupId);

        return newQueryGroupId;
    }

    public bool IsCancellationTokenRegistered(CancellationToken cToken)
    {
        return _cancellationTokensQueryGroups.ContainsKey(cToken);
    }

    /// <summary>
    /// Runs without _lock, so it can interleave with CreateQueryRecord and KillQueries on the same
    /// lists.
    /// </summary>
    private void RemoveQueryFromQueues(Guid queryId)
    {
        foreach (var (queryGroupId, groupQueues) in _queriesQueues)
        {
            foreach (var (queueKey, queryQueue) in groupQueues)
            {
                if (!queryQueue.Remove(queryId))
                {
                    continue;
                }
                
                // An emptied list is removed, and the group too once it has no lists left, so
                // finished requests leave no entries.
                if (queryQueue.Count == 0 && groupQueues.Remove(queueKey, out _))
                {
                    // in case concurrent access ransacked dictionary
                    if (groupQueues.IsEmpty)
                    {
                        _queriesQueues.Remove(queryGroupId, out _);
                    }
                }

                // Query ids are unique, so the search stops at the first match.
                return;
            }
        }
    }
}
