/*
 * Checks that adding a geo server runs a connection check against its URL. The server is stored
 * and listed only when that check succeeds, and refused with 400 when the URL cannot be reached.
 * OkServer is a small HTTP server on the loopback address that answers every request with 200 and
 * counts them. This lets the first test confirm that a request was actually made. The second test
 * points the server at a port whose listener has already been stopped.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>
/// Geo servers: the admin adds a server (AdminGeoServersApiController), which must answer the
/// connection check, and users list it (GeoServersApiController). The server is a local stand-in
/// answering 200 to every request.
/// </summary>
[Collection("Server")]
public class GeoServersTests(ServerFixture server)
{
    /// <summary>An HTTP server on 127.0.0.1 that answers every request with 200 and counts them.</summary>
    private sealed class OkServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the operating system pick a free port, so parallel runs do not clash.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        public int Port { get; }
        public int Requests { get; private set; }

        public OkServer()
        {
            _listener.Start();
            // The chosen port is read back from the bound endpoint after Start.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The accept loop is started without being awaited and keeps serving until Dispose
            // stops the listener.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (true)
            {
                // Connections are served one at a time; each one is disposed after its single
                // reply.
                using var client = await _listener.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream, Encoding.ASCII);
                // Request header lines are read until the blank line that ends them, or until the
                // stream ends; any request body is ignored.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }
                // The request is counted before the reply is written.
                Requests++;
                // Content-Length 0 with Connection: close tells the client the reply is complete
                // and the connection closes.
                await stream.WriteAsync("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
            }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>
    /// The fixed name "Maps j6" is what the first test uses to find the stored row.
    /// </summary>
    private static GeoServerRequest Request(string url) => new()
    {
        Name = "Maps j6",
        Type = GeoServerType.GeoServer,
        Settings = new AdminGeoServerSettingViewModel { Url = url, WebServiceType = WebServiceType.Custom },
    };

    [Fact]
    public async Task An_added_reachable_server_is_stored_and_listed()
    {
        using var geo = new OkServer();
        await using var scope = await server.CreateScopeAsync();

        // The URL carries the port the OkServer listener was bound to.
        var created = await JobControllers.Create<AdminGeoServersApiController>(scope).Create(Request($"http://127.0.0.1:{geo.Port}/geoserver/"), CancellationToken.None);

        Assert.Equal(200, ProcessJobData.Unwrap(created).Status);
        // At least one request reached OkServer, so the controller checked the server before
        // storing it.
        Assert.True(geo.Requests >= 1);
        var stored = await scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>().GeoServers.SingleAsync(s => s.Name == "Maps j6");

        var listed = await JobControllers.Create<GeoServersApiController>(scope).Get(CancellationToken.None);
        var servers = Assert.IsType<List<GeoServerViewModel<GeoServerSettingViewModel>>>(ProcessJobData.Unwrap(listed).Value);
        var item = Assert.Single(servers, s => s.Id == stored.Id);
        // The URL and web service type listed back are the ones that were sent.
        Assert.Equal(($"http://127.0.0.1:{geo.Port}/geoserver/", WebServiceType.Custom), (item.Settings.Url, item.Settings.WebServiceType));
    }

    [Fact]
    public async Task An_unreachable_server_is_refused()
    {
        // The port is taken from a listener that is disposed right away, so it no longer accepts
        // connections there.
        int port;
        using (var closed = new OkServer())
        {
            port = closed.Port;
        }
        await using var scope = await server.CreateScopeAsync();

        var created = await JobControllers.Create<AdminGeoServersApiController>(scope).Create(Request($"http://127.0.0.1:{port}/"), CancellationToken.None);

        Assert.Equal(400, ProcessJobData.Unwrap(created).Status);
        // The settings table holds no row with this URL, so the refused server left nothing
        // behind.
        Assert.False(await scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>().GeoServerSettings.AnyAsync(s => s.Url == $"http://127.0.0.1:{port}/"));
    }
}
