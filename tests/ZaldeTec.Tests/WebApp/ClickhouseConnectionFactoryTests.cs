/*
 * Checks which HTTP Authorization header ClickhouseConnectionFactory's connections send, in
 * Kerberos mode and in default mode. A raw TCP listener captures the request head and answers with
 * a 500, so opening the connection fails right after the header has been seen. FixedTicketProvider
 * supplies a known ticket, which makes the Negotiate value predictable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZaldeTec.Clickhouse;
using ZaldeTec.Clickhouse.Factories;
using ZaldeTec.Clickhouse.Interfaces;

namespace ZaldeTec.Tests.WebApp;

public class ClickhouseConnectionFactoryTests
{
    private sealed class FixedTicketProvider : IKerberosTicketProvider
    {
        /// <summary>
        /// Returns the same ticket whatever the cancellation token.
        /// </summary>
        public Task<string> GetTicketAsync(CancellationToken cToken = default) => Task.FromResult("dGlja2V0");
    }

    // Opens a connection from the factory against a local socket and returns the Authorization
    // header of the first request the connection sends.
    private static async Task<string?> AuthorizationSentAsync(ClickhouseConnectionMod mode)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var server = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var head = new StringBuilder();
            var buffer = new byte[4096];
            // Reads until the blank line that ends the HTTP headers. A read of 0 means the client
            // closed the connection, so the loop stops with whatever arrived.
            while (!head.ToString().Contains("\r\n\r\n"))
            {
                var read = await stream.ReadAsync(buffer);
                if (read == 0) break;
                head.Append(Encoding.ASCII.GetString(buffer, 0, read));
            }
            // Connection: close together with the error status ends the exchange, so OpenAsync
            // fails rather than waiting.
            var reply = Encoding.ASCII.GetBytes("HTTP/1.1 500 Internal Server Error\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(reply);
            // The value after "Authorization:", trimmed, or null when the request carried no such
            // header.
            return head.ToString().Split("\r\n")
                .FirstOrDefault(l => l.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))?
                .Substring("Authorization:".Length).Trim();
        });

        var factory = new ClickhouseConnectionFactory(new FixedTicketProvider(), NullLogger<ClickhouseConnectionFactory>.Instance);
        await using (var connection = await factory.GetConnectionAsync(
                         $"Host=127.0.0.1;Port={port};Protocol=http;Username=user;Password=secret", mode))
        {
            // The stand-in server answers with an error, so opening fails once the request is sent.
            await Assert.ThrowsAnyAsync<Exception>(() => connection.OpenAsync());
        }

        // The timeout turns a request that never arrives into a test failure instead of a hang.
        var header = await server.WaitAsync(TimeSpan.FromSeconds(30));
        listener.Stop();
        return header;
    }

    [Fact]
    public async Task Kerberos_connection_authenticates_with_the_ticket_instead_of_the_password()
    {
        // In Kerberos mode the header is Negotiate followed by the provider's ticket, and the
        // connection string's password is not used.
        Assert.Equal("Negotiate dGlja2V0", await AuthorizationSentAsync(ClickhouseConnectionMod.Kerberos));
    }

    [Fact]
    public async Task Default_connection_authenticates_with_the_connection_string_user()
    {
        // Default mode sends Basic with base64 of "user:secret", taken from the connection string.
        var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret"));
        Assert.Equal(expected, await AuthorizationSentAsync(ClickhouseConnectionMod.Default));
    }
}
