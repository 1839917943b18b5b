using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using Xunit;

namespace ZaldeTec.Tests.WebApp;

/// <summary>
/// The README's start command, `dotnet run --project 003_ZaldeTec` (here with --no-build: the test run has built
/// it), on empty databases of its own: the server comes up with no error in its log. Chrome has to be where
/// PuppeteerSharp looks for it (.ci/chromium), as this machine cannot download it.
/// </summary>
public class FirstStartTests
{
    private static readonly string Database = ServerFixture.Database + "_first_start";

    [Fact]
    public async Task First_start_on_an_empty_database_logs_no_error()
    {
        using (var connection = new NpgsqlConnection("Host=localhost;Port=5432;Database=postgres;Username=zaldetec;Password=zaldetec"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"DROP DATABASE IF EXISTS {Database} WITH (FORCE); DROP DATABASE IF EXISTS {Database}_dwh WITH (FORCE); " +
                                  $"CREATE DATABASE {Database}; CREATE DATABASE {Database}_dwh;";
            command.ExecuteNonQuery();
        }

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "ZaldeTec.sln")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))!;
        int port;
        using (TcpListener probe = new(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "run", "--no-build", "--project", Path.Combine(root, "003_ZaldeTec"), "--urls", $"http://127.0.0.1:{port}" })
            start.ArgumentList.Add(argument);
        var connectionString = $"Host=localhost;Port=5432;Database={Database};Username=zaldetec;Password=zaldetec";
        start.Environment["Db__ConnectionStrings__PostgreSqlConnection"] = connectionString;
        start.Environment["Db__ConnectionStrings__PostgreSqlDataProtectionKeysConnection"] = connectionString;
        start.Environment["Db__DataWarehouse__PostgreSqlConnection"] = connectionString.Replace(Database, Database + "_dwh");

        var log = new StringBuilder();
        using var server = Process.Start(start)!;
        server.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        server.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        server.BeginOutputReadLine();
        server.BeginErrorReadLine();
        try
        {
            using var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var up = false;
            for (var wait = Stopwatch.StartNew(); !up && wait.Elapsed < TimeSpan.FromMinutes(4) && !server.HasExited; await Task.Delay(1000))
            {
                try
                {
                    // Behind sign-in, so the request itself writes nothing to the log.
                    up = (await client.GetAsync("/api/v0/applications")).StatusCode == HttpStatusCode.Unauthorized;
                }
                catch (HttpRequestException)
                {
                }
            }
            // The Hangfire server has sent its first heartbeat by now.
            await Task.Delay(TimeSpan.FromSeconds(5));

            string text;
            lock (log) text = log.ToString();
            Assert.True(up, text);
            Assert.DoesNotContain("|ERROR|", text);
            Assert.DoesNotContain("|FATAL|", text);
        }
        finally
        {
            server.Kill(entireProcessTree: true);
            server.WaitForExit();
        }
    }
}
