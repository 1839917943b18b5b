using ClickHouse.Client;
using ClickHouse.Client.ADO;
using ZaldeTec.DataHandlers.QueriesCancellation.ClickHouse;
using ZaldeTec.DataHandlers.QueriesCancellation.QueriesKillersCommon;

namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

/// <summary>
/// Works as <see cref="IQueryQueueService"/> but for ClickHouse specific query kill service
/// </summary>
public interface IQueryCancellationQueueService :
    IQueryQueueService,
    ICancellableDBCommandProducer<IClickHouseConnection, ClickHouseCommand>
{
}
