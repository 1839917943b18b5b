namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

/// <summary>
/// TDBEntity is the source the command is created from, such as a connection.
/// </summary>
public interface
    ICancellableDBCommandProducer<in TDBEntity, TDBCommand>
    where TDBCommand : notnull
{
    /// <summary>
    /// Creates <typeparamref name="TDBCommand"/> from <typeparamref name="TDBEntity"/>
    /// registers and adds new clickhouse querycategory registration
    /// sets new query id
    /// </summary>
    ActionCommand<TDBCommand> CreateCancellableCommand(
        Guid queryGroupId,
        TDBEntity clickHouseConnection);
    
    /// <summary>
    /// Binds the command to the group of the given token, creating that group on first use.
    /// </summary>
    ActionCommand<TDBCommand> CreateCancellableCommand(
        CancellationToken cancellationToken,
        TDBEntity dmsEntity);
}
