namespace ZaldeTec.Clickhouse.Interfaces;

public interface IKerberosTicketProvider
{
    /// <summary>
    /// The current user's delegated Kerberos service ticket for the data source, base64 encoded as
    /// the Negotiate header carries it.
    /// </summary>
    Task<string> GetTicketAsync(CancellationToken cToken = default);
}
