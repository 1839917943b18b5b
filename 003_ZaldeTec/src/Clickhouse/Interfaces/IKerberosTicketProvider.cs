namespace ZaldeTec.Clickhouse.Interfaces;

/// <summary>
/// Gives the Kerberos service ticket delegated for connections to the data warehouse.
/// </summary>
public interface IKerberosTicketProvider
{
    /// <summary>
    /// The delegated ticket stored for the data source service of the current user.
    /// The current user's delegated Kerberos service ticket for the data source, base64 encoded as
    /// the Negotiate header carries it.
    /// </summary>
    Task<string> GetTicketAsync(CancellationToken cToken = default);
}
