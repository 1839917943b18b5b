namespace ZaldeTec.Clickhouse;

/// <summary>
/// How <see cref="Factories.IClickhouseConnectionFactory"/> builds a connection.
/// </summary>
public enum ClickhouseConnectionMod
{
    /// <summary>
    /// Authenticates with the user and password of the connection string.
    /// </summary>
    Default,

    /// <summary>
    /// Authenticates with the current user's delegated Kerberos ticket (HTTP Negotiate) instead of
    /// the user and password of the connection string.
    /// </summary>
    Kerberos,

    /// <summary>
    /// For statements that change the warehouse (DDL, inserts). Built like <see cref="Default"/>:
    /// what the user may write is decided by the server's rights for the connection's user.
    /// </summary>
    ReadWrite
}
