/*
 * Checks the settings update and the anonymous auxiliary routes, mixing direct controller calls
 * inside a service scope with HTTP calls on the test server's client. The settings test sends back
 * a JSON round trip of the current settings with one value changed. It then checks both the stored
 * row and what the settings service serves afterwards. The connector test stores an OpenID
 * connector through the connector service, mapped from the input view model, then reads the
 * connector page with all trailing request arguments null.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZaldeTec.ApiControllers;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Core.Enums;
using AutoMapper;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Tests.WebApp.Jobs;

/// <summary>Settings and auxiliaries: SettingsApiController (POST settings), AuxiliaryApiController (version, cluster/status, set-language).</summary>
[Collection("Server")]
public class SettingsTests(ServerFixture server)
{
    [Fact]
    public async Task Changed_settings_are_stored_and_served_and_a_value_below_its_minimum_is_refused()
    {
        await using var scope = await server.CreateScopeAsync();
        var db = scope.ServiceProvider.GetRequiredService<ZaldeTecDatabaseContext>();
        var settingsService = scope.ServiceProvider.GetRequiredService<ISettingsService>();
        // The page sends back what it was given (GET settings), with one value changed.
        var sent = JsonSerializer.Deserialize<AllSettings>(JsonSerializer.Serialize(settingsService.GetAllSettings()))!;
        sent.SecurityLogs.Settings.SecurityLogsLifetime.Value = "45";

        var controller = JobControllers.Create<SettingsApiController>(scope);
        var (status, body) = JobControllers.Read(await controller.UpdateSettings(sent), controller.Response);
        Assert.True(status == 200, body.ToString());
        Assert.Equal("45", (await db.Settings.AsNoTracking().SingleAsync(s => s.Group == SettingsGroup.securitylogs && s.Key == "SecurityLogsLifetime")).Value);
        // Reading back through the same service shows that the new value is served, not only
        // stored in the Settings table.
        Assert.Equal("45", settingsService.GetAllSettings().SecurityLogs.Settings.SecurityLogsLifetime.Value);

        // Below the setting's minimum (1): refused, nothing stored.
        sent.SecurityLogs.Settings.SecurityLogsLifetime.Value = "0";
        controller = JobControllers.Create<SettingsApiController>(scope);
        // The value 0 is refused before any write, so the row still holds 45 from the first
        // update.
        Assert.Equal(400, JobControllers.Read(await controller.UpdateSettings(sent), controller.Response).Status);
        Assert.Equal("45", (await db.Settings.AsNoTracking().SingleAsync(s => s.Group == SettingsGroup.securitylogs && s.Key == "SecurityLogsLifetime")).Value);
    }

    [Fact]
    public async Task The_anonymous_auxiliary_routes_answer()
    {
        var client = server.Client;
        var version = await client.GetAsync("/api/v0/version");
        Assert.Equal(HttpStatusCode.OK, version.StatusCode);
        var body = JsonDocument.Parse(await version.Content.ReadAsStringAsync()).RootElement;
        // Only a non-empty version string is required, not any particular format.
        Assert.False(string.IsNullOrEmpty(body.GetProperty("version").GetString()));

        var cluster = await client.GetAsync("/api/v0/cluster/status");
        // Either 200 or 503 passes, since each shows the route answered whatever the cluster's
        // state.
        Assert.True(cluster.StatusCode is HttpStatusCode.OK or HttpStatusCode.ServiceUnavailable, cluster.StatusCode.ToString());

        // The culture is taken from the query string; the body is an empty string sent as JSON.
        var language = await client.PostAsync("/api/v0/set-language?culture=en-US", new StringContent("", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, language.StatusCode);
        // Set-Cookie may carry several cookies, so they are joined before looking for the culture
        // cookie, which names en-US for both culture and UI culture in percent-encoded form.
        Assert.Contains(".AspNetCore.Culture=c%3Den-US%7Cuic%3Den-US", string.Join(";", language.Headers.GetValues("Set-Cookie")));
    }

    [Fact]
    public async Task OpenID_connectors_are_listed_when_the_page_asks_for_no_ordering()
    {
        await using var scope = await server.CreateScopeAsync();
        // Stored through the connector service: the POST route first checks the identity provider, which is not here.
        var input = new InputUserConnectorViewModel
        {
            Name = "settings-job-openid", Type = "OpenId", IsEnabled = true, EntryAttributes = new() { ["email"] = "email" },
            Settings = new InputConnectorSettingViewModel { Url = "http://127.0.0.1:9/realms/x", ClientId = "cid", ClientSecret = "secret", Key = "settings-job", RedirectUriHost = "http://localhost/", Title = "SSO" },
        };
        var connectors = scope.ServiceProvider.GetRequiredService<IUserConnectorService<OpenIdUserConnectorDTO>>();
        // AutoMapper turns the input view model into the connector DTO the service stores, and the
        // creation must report success.
        Assert.True((await connectors.CreateConnectorAsync(scope.ServiceProvider.GetRequiredService<IMapper>().Map<OpenIdUserConnectorDTO>(input))).IsSuccess);

        var controller = JobControllers.Create<SettingsApiController>(scope);
        // The three trailing arguments are null, which is the request without ordering that the
        // test is named for.
        var (status, body) = JobControllers.Read(await controller.GetOpenIdUserConnectorsPage(new OpenIdConnectorPageRequest(1, 50, null, null, null)));
        Assert.True(status == 200, body.ToString());
        // The page's items are in its Data array, and the new connector must be among them by
        // Name.
        Assert.Contains(body.GetProperty("Data").EnumerateArray(), c => c.GetProperty("Name").GetString() == "settings-job-openid");
    }
}
