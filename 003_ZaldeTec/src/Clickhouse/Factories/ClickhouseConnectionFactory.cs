using System.Net.Http.Headers;
using ClickHouse.Client.ADO;
using Microsoft.Extensions.Logging;
using ZaldeTec.Clickhouse.Interfaces;

namespace ZaldeTec.Clickhouse.Factories;

public sealed class ClickhouseConnectionFactory : IClickhouseConnectionFactory
{
    // One handler for every Kerberos connection, so their HTTP connections are pooled; each
    // connection gets its own HttpClient only to carry its own ticket.
    private static readonly SocketsHttpHandler SharedHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };

    private readonly IKerberosTicketProvider _kerberosTicketProvider;
    private readonly ILogger<ClickhouseConnectionFactory> _logger;

    public ClickhouseConnectionFactory(IKerberosTicketProvider kerberosTicketProvider, ILogger<ClickhouseConnectionFactory> logger)
    {
        _kerberosTicketProvider = kerberosTicketProvider;
        _logger = logger;
    }

    public async Task<ClickHouseConnection> GetConnectionAsync(
        string connectionString,
        ClickhouseConnectionMod mode = ClickhouseConnectionMod.Default,
        CancellationToken cToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(connectionString);

        switch (mode)
        {
            case ClickhouseConnectionMod.Kerberos:
                // Throws TokenMissingException when the user has no ticket yet, so the caller can
                // send the client through the Negotiate redirect.
                var ticket = await _kerberosTicketProvider.GetTicketAsync(cToken);
                _logger.LogTrace("ClickHouse connection with a delegated Kerberos ticket.");

                var httpClient = new HttpClient(new NegotiateTicketHandler(ticket) { InnerHandler = SharedHandler }, disposeHandler: true);
                return new ClickhouseFactoryConnection(connectionString, httpClient);

            case ClickhouseConnectionMod.Default:
            case ClickhouseConnectionMod.ReadWrite:
                return new ClickhouseFactoryConnection(connectionString);

            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown ClickHouse connection mode.");
        }
    }

    /// <summary>
    /// Puts the ticket on every request. ClickHouse.Client sets Basic authorization on each request
    /// from the connection string's user, so a default header would not win: the header is
    /// replaced here, after the client has set it.
    /// </summary>
    private sealed class NegotiateTicketHandler : DelegatingHandler
    {
        private readonly string _ticket;

        public NegotiateTicketHandler(string ticket)
        {
            _ticket = ticket;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Negotiate", _ticket);
            return base.SendAsync(request, cancellationToken);
        }

        // The inner handler is shared by every connection, so it is not disposed with this one.
        protected override void Dispose(bool disposing)
        {
        }
    }
}
