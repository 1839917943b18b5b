/*
 * Runs integration tests of the LDAP user catalog and provider against a real OpenLDAP process
 * instead of a mock. SlapdFixture picks a free loopback port and launches slapd through a shell
 * script in a private temp directory. xUnit creates the fixture once for the test class and hands
 * it to the tests. On dispose the fixture kills slapd through its pid file. Each test builds a
 * connector that binds as the directory admin on that port, then checks import, per-user
 * authentication and paged searching against the known directory contents.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZALDETEC.ExternalUserImport;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;
using UserConnectorType = ZaldeTec.Database.Models.Enums.UserConnectorType;

namespace ZaldeTec.Tests.ExternalUserImport;

/// <summary>
/// A real OpenLDAP server on 127.0.0.1, started by start-slapd.sh with directory.ldif (three
/// accounts, carl disabled; groups analysts, admins and the memberless archive). The fixture throws,
/// failing every test, when the server can't be started.
/// </summary>
public sealed class SlapdFixture : IDisposable
{
    public const string BaseDn = "dc=zaldetec,dc=test";
    public int Port { get; }
    /// <summary>
    /// Each fixture gets its own directory under the temp path, so concurrent runs never share
    /// slapd files. The path is passed to the script, is expected to hold slapd.pid, and is removed
    /// recursively in Dispose.
    /// </summary>
    private readonly string _work = Path.Combine(Path.GetTempPath(), "zaldetec-slapd-" + Guid.NewGuid().ToString("N"));

    public SlapdFixture()
    {
        // Binding to port 0 lets the OS choose a free port. The probe listener is stopped when the
        // using block ends, which releases the port so slapd can bind it.
        using (TcpListener probe = new(IPAddress.Loopback, 0))
        {
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        // Standard error is redirected only so that a failed start can report the script's own
        // messages in the exception.
        ProcessStartInfo start = new("bash") { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExternalUserImport", "start-slapd.sh"));
        start.ArgumentList.Add(Port.ToString());
        start.ArgumentList.Add(_work);
        using Process script = Process.Start(start)!;
        // Reading standard error to the end before WaitForExit keeps the script from blocking on a
        // full error pipe while this process waits for it to exit.
        string errors = script.StandardError.ReadToEnd();
        script.WaitForExit();
        // Throwing from the constructor makes xUnit fail every test in the class instead of
        // letting them run against no server.
        if (script.ExitCode != 0)
        {
            throw new InvalidOperationException($"start-slapd.sh exited with {script.ExitCode}: {errors}");
        }
    }

    public void Dispose()
    {
        string pidFile = Path.Combine(_work, "slapd.pid");
        // Without a pid file there is no process to stop, and only the directory is removed.
        // Otherwise slapd gets up to five seconds to exit before its files are deleted.
        if (File.Exists(pidFile))
        {
            using Process slapd = Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim()));
            slapd.Kill();
            slapd.WaitForExit(5000);
        }
        Directory.Delete(_work, true);
    }
}

public sealed class LdapUserCatalogTests(SlapdFixture slapd) : IClassFixture<SlapdFixture>
{
    private const string Groups = "ou=groups," + SlapdFixture.BaseDn;

    /// <summary>
    /// UserConnector id 7 is the value the tests expect back as ConnectorId. Passing a different
    /// password (as "wrong") makes the admin bind fail while every other setting stays the same.
    /// </summary>
    private LdapUserConnector Connector(string password = "admin-pass") =>
        new(1, new UserConnector(7, "test directory", null, true, UserConnectorType.Ldap), false, false,
            "127.0.0.1", slapd.Port, "cn=admin," + SlapdFixture.BaseDn, password, "zaldetec.test", false, false, 3,
            LdapAuthType.Simple, SlapdFixture.BaseDn, null, null, 10, null);

    /// <summary>
    /// A fresh catalog per call, using default LdapSettings, a real LdapProvider and a trace logger
    /// that writes nowhere.
    /// </summary>
    private static LdapUserCatalog Catalog() =>
        new(NullLogger<LdapUserCatalog>.Instance, Options.Create(new LdapSettings()), new LdapProvider(),
            new TraceEventsLogger(NullLogger<TraceEventsLogger>.Instance,
                new TraceEventsLogger.TraceEventsLoggerOptions { RequestId = "test" }));

    [Fact]
    public async Task Import_returns_the_enabled_users_and_the_groups_they_belong_to()
    {
        // One connector goes in, so exactly one import data entry is expected. carl is filtered
        // out as disabled and archive is filtered out for having no members.
        IOperationResult<ZALDETEC.ExternalUserImport.SerializationTypes.CollectionActiveDirectoryImportData> result =
            await Catalog().ImportMultiConnectorsAsync([Connector()]);

        Assert.Equal(StatusOperation.Success, result.Status);
        Assert.Equal([7], result.Result.ConnectorIds);
        var data = Assert.Single(result.Result.ImportData);

        var users = data.ActiveDirectoryImportedUsers.OrderBy(u => u.SAmAccountName).ToList();
        Assert.Equal(["anna", "boris"], users.Select(u => u.SAmAccountName)); // carl is disabled
        var anna = users[0];
        Assert.Equal("Anna Berg", anna.DisplayName);
        Assert.Equal("anna@zaldetec.test", anna.Email);
        Assert.Equal("S-1-5-21-1000-2000-3000-1101", anna.Sid);
        Assert.Equal("cn=Anna Berg,ou=users," + SlapdFixture.BaseDn, anna.DistinguishedName);
        // Order() makes the comparison independent of the order in which the server lists anna's
        // groups.
        Assert.Equal(["cn=admins," + Groups, "cn=analysts," + Groups], anna.Groups.Order());

        var groups = data.ActiveDirectoryImportedGroups.OrderBy(g => g.Name).ToList();
        Assert.Equal(["admins", "analysts"], groups.Select(g => g.Name)); // archive has no member
        // After ordering by name, index 1 is analysts.
        Assert.Equal("S-1-5-21-1000-2000-3000-2101", groups[1].Sid);
        Assert.Equal("cn=analysts," + Groups, groups[1].DistinguishedName);
    }

    [Fact]
    public async Task Import_leaves_out_a_connector_whose_bind_fails()
    {
        // A failed bind does not fail the whole import: the status stays Success and the connector
        // is simply absent from both ConnectorIds and ImportData.
        var result = await Catalog().ImportMultiConnectorsAsync([Connector(password: "wrong")]);

        Assert.Equal(StatusOperation.Success, result.Status);
        Assert.Empty(result.Result.ConnectorIds);
        Assert.Empty(result.Result.ImportData);
    }

    [Fact]
    public async Task Authenticate_binds_as_the_user_found_by_account_name()
    {
        LdapUserCatalog catalog = Catalog();

        // All three calls share one catalog. A wrong password and a disabled account both come
        // back as NotFound rather than as an exception.
        var signedIn = await catalog.AuthenticateAsync(Connector(), "boris", "boris-pass");
        var wrongPassword = await catalog.AuthenticateAsync(Connector(), "boris", "anna-pass");
        var disabled = await catalog.AuthenticateAsync(Connector(), "carl", "carl-pass");

        Assert.Equal(StatusOperation.Success, signedIn.Status);
        Assert.True(signedIn.Result.Authenticated);
        Assert.Equal(7, signedIn.Result.ConnectorId);
        Assert.Equal("S-1-5-21-1000-2000-3000-1102", signedIn.Result.ProviderKey);
        Assert.Equal("boris@zaldetec.test", signedIn.Result.UserData.Email);
        Assert.Equal(StatusOperation.NotFound, wrongPassword.Status);
        Assert.Equal(StatusOperation.NotFound, disabled.Status);
    }

    [Fact]
    public async Task Paged_search_reads_every_page_and_maps_the_entries()
    {
        LdapProvider provider = new();
        using var connection = await provider.ConnectAndBindAsync(Connector(), CancellationToken.None);

        // PageSize 2 over the three groups means the full result needs a second page.
        PaginationSearchResult all = provider.ExecutePaginationSearchRequest(new PaginationSearchRequest
        {
            Connection = connection, SearchBase = Groups, Filter = "(objectClass=group)", PageSize = 2, SearchSizeLimit = 0
        });
        // PageCount 1 stops after the first page, so only two entries come back.
        PaginationSearchResult firstPage = provider.ExecutePaginationSearchRequest(new PaginationSearchRequest
        {
            Connection = connection, SearchBase = Groups, Filter = "(objectClass=group)", PageSize = 2, PageCount = 1
        });

        Assert.Equal(["cn=admins," + Groups, "cn=analysts," + Groups, "cn=archive," + Groups],
            all.Entries.Select(e => e.DistinguishedName).Order());
        LdapEntryDto admins = all.Entries.Single(e => e.DistinguishedName.StartsWith("cn=admins"));
        Assert.Equal(["admins"], admins.Attributes["sAMAccountName"]);
        Assert.Equal(["cn=Anna Berg,ou=users," + SlapdFixture.BaseDn], admins.Attributes["MEMBER"]);
        // objectSid is returned as raw bytes. A binary SID of the form S-1-5-21-a-b-c-rid has five
        // sub-authorities, so 8 header bytes plus 5 × 4 bytes gives 28.
        Assert.Equal(28, admins.BinaryAttributes["objectSid"][0].Length);
        Assert.Equal(2, firstPage.Count);
    }
}
