/*
 * Records an audit row for each call under /api/v0 that has no Referer header, and passes every
 * other request straight to the next middleware. InvokeAsync finds the caller from the bearer
 * token through the token table and UsersService. It buffers the request body and swaps the
 * response stream for a memory stream, so both bodies can be read after the rest of the pipeline
 * runs, then copies the captured response back to the client. From the method, path and status it
 * fills an ApiAuditRecord, replacing password and token fields of known request shapes with a
 * placeholder, and saves it through the request's database context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Responses;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Services;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.Users;
using ZaldeTec.ViewModels;

namespace ZaldeTec.Middlewares;

public sealed class AuditApiMiddleware
{
    private readonly RequestDelegate _next;

    /// <summary>
    /// POST routes whose fragment marks the request as a read instead of a create. Matching is a
    /// substring test on the request path, so "users" also matches /api/v0/users/search, and
    /// "datasource-check" also matches datasource-check-dwh.
    /// </summary>
    private readonly List<Url> _getUrl = new()
    {
        new Url("audit-records", "POST"),
        new Url("security-audit-records", "POST"),
        new Url("event-audit-records", "POST"),
        new Url("api-calls-audit-records", "POST"),
        new Url("datasets", "POST"),
        new Url("dashboard-item-data-load", "POST"),
        new Url("filter-options", "POST"),
        new Url("datasources", "POST"),
        new Url("datasource-checktables", "POST"),
        new Url("datasource-check", "POST"),
        new Url("datasource-check-dwh", "POST"),
        new Url("get-access-modifiers", "POST"),
        new Url("etl-set-check-transformations", "POST"),
        new Url("filter-options-etl", "POST"),
        new Url("etl-transfer-start", "POST"),
        new Url("rules", "POST"),
        new Url("users", "POST"),
    };

    public AuditApiMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext httpContext, ZaldeTecDatabaseContext dbContext, UsersService usersService, ITraceEventsLogger<TraceEventsLog> traceEventsLogger)
    {
        // Only API v0 calls without a Referer header are audited; every other request goes to the
        // else branch unchanged.
        if (httpContext.Request.Path.StartsWithSegments("/api/v0") && !httpContext.Request.Headers.ContainsKey("Referer"))
        {
            using (traceEventsLogger.DeriveTraceEventsLogScope("Audit API middleware"))
            {
                // Stays "Unauthorized", with userId null, when there is no token, no token row
                // matches, or the user lookup returns null.
                string userName = "Unauthorized";
                string? userId = null;
                // The token is parsed from the Authorization header; an empty result skips both
                // database lookups.
                var token = Parser.GetTokenFromAuthHeaderValueOrDefault(httpContext.Request.Headers.Authorization);

                if (!string.IsNullOrEmpty(token))
                {
                    userId = await GetUserIdByTokenAsync(token, dbContext);
                    if (userId is not null)
                    {
                        var user = await usersService.GetUserByIdAsync(userId);
                        if (user is not null)
                            userName = user.UserName;
                    }
                }

                // Kept so the finally block can put the real response stream back even if the
                // pipeline throws.
                Stream originalBody = httpContext.Response.Body;
                string? responseBody = null;

                ApiAuditRecord apiAuditRecord = new();

                var path = httpContext.Request.Path.Value;

                // With an id route value, the last path segment is dropped, e.g. /api/v0/users/42
                // gives /api/v0/users; the id itself goes to OperationObjectId below.
                if (httpContext.Request.RouteValues["id"] != null)
                {
                    apiAuditRecord.OperationObject = path.Remove(path.LastIndexOf('/'));
                }
                else
                {
                    apiAuditRecord.OperationObject = path;
                }

                // ActionTime and ResponseTime both come from this UTC start mark, and the duration
                // covers the downstream pipeline plus copying the response back.
                var startTime = DateTime.UtcNow;
                string? requestBody = null;

                try
                {
                    var originalBodyStream = httpContext.Response.Body;
                    await using var memoryStream = new MemoryStream();
                    // Downstream writes land in this memory stream, so the response text can be
                    // read for the audit message before it reaches the client.
                    httpContext.Response.Body = memoryStream;

                    // EnableBuffering makes the request body seekable, and rewinding to 0 after
                    // reading lets the endpoint read the same body again.
                    httpContext.Request.EnableBuffering();
                    var reader = new StreamReader(httpContext.Request.Body);

                    requestBody = await reader.ReadToEndAsync();
                    httpContext.Request.Body.Position = 0;

                    await _next(httpContext);

                    // Rewound to read the captured response as text; the original stream is then
                    // restored and the whole buffer is written to it.
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    var bodyReader = new StreamReader(memoryStream);
                    responseBody = await bodyReader.ReadToEndAsync();
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    httpContext.Response.Body = originalBodyStream;

                    await httpContext.Response.Body.WriteAsync(memoryStream.ToArray());
                }
                catch (Exception exception)
                {
                    // The message is set, but the rethrow leaves the method after the finally
                    // block, so no record is saved for a pipeline that throws.
                    apiAuditRecord.Message = exception.Message;
                    throw;
                }
                finally
                {
                    httpContext.Response.Body = originalBody;
                }

                TimeSpan time = DateTime.UtcNow - startTime;

                apiAuditRecord.ActionTime = startTime;
                apiAuditRecord.UserId = userId;
                apiAuditRecord.UserName = userName;
                apiAuditRecord.HostAddress = httpContext.Connection.RemoteIpAddress?.ToString();
                // Uses the route id when present; otherwise it takes the first query pair whose
                // key contains "Id" (case-sensitive), e.g. ?reportId=7 gives 7. With no such key,
                // the default pair yields no value.
                apiAuditRecord.OperationObjectId = httpContext.Request.RouteValues["id"] != null
                    ? httpContext.Request.RouteValues["id"].ToString()
                    : httpContext.Request.Query.FirstOrDefault(f => f.Key.Contains("Id")).Value;
                // The query string is the default parameter text; the POST and PUT branches below
                // may overwrite it with the masked body.
                apiAuditRecord.OperationObjectParams = httpContext.Request.QueryString.ToString();

                // GET is always a read, and POST is a read when the path contains any _getUrl
                // fragment, otherwise a create. PUT and DELETE are set in the later switch, and
                // other methods keep the default Action.
                switch (httpContext.Request.Method)
                {
                    case "GET":
                        apiAuditRecord.Action = LoggableAction.RequestRead;
                        break;
                    case "POST":
                        apiAuditRecord.Action = _getUrl.Any(a => httpContext.Request.Path.Value.Contains(a.Path))
                            ? LoggableAction.RequestRead
                            : LoggableAction.Create;
                        break;
                }

                // For POST the parameters default to the raw request body. The listed paths are
                // deserialized case-insensitively, their password or token fields are overwritten
                // with "(encrypted)", and the object is reserialized. Matching is on the whole
                // lowercased path, so only exact paths reach these cases.
                if (httpContext.Request.Method == "POST")
                {
                    switch (path.ToLower())
                    {
                        case "/api/v0/token":
                            var login = JsonSerializer.Deserialize<LoginRequest>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            login.Password = "(encrypted)";

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(login);
                            break;

                        case "/api/v0/datasource":
                            var dataSource = JsonSerializer.Deserialize<CreateDataSourceRequest>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            if (dataSource.Params.ContainsKey("Password"))
                                dataSource.Params["Password"] = "(encrypted)";
                            if (dataSource.Params.ContainsKey("Token"))
                                dataSource.Params["Token"] = "(encrypted)";

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(dataSource);
                            break;

                        case "/api/v0/user-create":
                            var user = JsonSerializer.Deserialize<CreateUserViewModel>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            user.Password = "(encrypted)";
                            user.PasswordConfirm = "(encrypted)";

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(user);
                            break;

                        case "/api/v0/user-change":
                            var changePassword = JsonSerializer.Deserialize<ChangeUserPasswordViewModel>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            changePassword.Password = "(encrypted)";
                            changePassword.PasswordConfirm = "(encrypted)";
                            changePassword.CurrentPassword = "(encrypted)";

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(changePassword);
                            break;

                        // Only setting entries whose Type is "password" are masked; all other
                        // values are kept as sent.
                        case "/api/v0/settings":
                            var allSettings = JsonSerializer.Deserialize<Core.SerializationTypes.AllSettings>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            foreach (var setting in allSettings.GetSettingsGroupMetadatas())
                            {
                                if (setting.Type is "password")
                                    setting.Value = "(encrypted)";
                            }

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(allSettings);
                            break;

                        case "/api/v0/datasource-checktables":
                            var checkTables = JsonSerializer.Deserialize<CheckTablesBody>(requestBody,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                            // Params may be absent from this body, hence the null check before
                            // masking its keys.
                            if (checkTables.Params != null)
                            {
                                if (checkTables.Params.ContainsKey("Token"))
                                    checkTables.Params["Token"] = "(encrypted)";
                                if (checkTables.Params.ContainsKey("Password"))
                                    checkTables.Params["Password"] = "(encrypted)";
                            }

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(checkTables);
                            break;

                        default:
                            apiAuditRecord.OperationObjectParams = requestBody;
                            break;
                    }
                }

                // PUT records an update and masks datasource credentials as in the POST case, but
                // matches the path by substring. DELETE records a delete and keeps the query
                // string as its parameters.
                switch (httpContext.Request.Method)
                {
                    case "PUT":
                        apiAuditRecord.Action = LoggableAction.Update;

                        if (httpContext.Request.Path.ToString().Contains("api/v0/datasource"))
                        {
                            var dataSource = JsonSerializer.Deserialize<ChangeDataSourceRequest>(requestBody,
                                new JsonSerializerOptions() { PropertyNameCaseInsensitive = true });
                            if (dataSource.Params.ContainsKey("Password"))
                                dataSource.Params["Password"] = "(encrypted)";
                            if (dataSource.Params.ContainsKey("Token"))
                                dataSource.Params["Token"] = "(encrypted)";

                            apiAuditRecord.OperationObjectParams = JsonSerializer.Serialize(dataSource);
                        }
                        else
                            apiAuditRecord.OperationObjectParams = requestBody;

                        break;
                    case "DELETE":
                        apiAuditRecord.Action = LoggableAction.Delete;
                        break;
                }

                // Only 200 and 201 count as success. Any other status is a failure: 401 gets a
                // fixed message, and other failures take the Error field of the response read as
                // an ErrorResponse.
                if ((httpContext.Response.StatusCode == 200 || httpContext.Response.StatusCode == 201)
                    && path.Equals(httpContext.Request.Path.Value))
                {

                    apiAuditRecord.OperationResult = "Success";
                }
                else
                {
                    apiAuditRecord.OperationResult = "Failed";
                    if (httpContext.Response.StatusCode == 401)
                    {
                        apiAuditRecord.Message = "Unauthorized";
                    }
                    else if (!responseBody.IsNullOrEmpty())
                    {
                        var response = JsonSerializer.Deserialize<ErrorResponse>(responseBody);
                        if (response is not null)
                            apiAuditRecord.Message = response.Error;
                    }

                }

                apiAuditRecord.ResponseTime = time;
                // Saved through the request-scoped context after the response has already been
                // written back to the client.
                await dbContext.AddAsync(apiAuditRecord);
                await dbContext.SaveChangesAsync();
            }
        }
        else
        {
            await _next(httpContext);
        }
    }

    /// <summary>
    /// Returns the user id of the token row whose access token matches exactly, without tracking,
    /// or null when no row matches.
    /// </summary>
    private static Task<string?> GetUserIdByTokenAsync(string token, ZaldeTecDatabaseContext db, CancellationToken cToken = default)
    {
        return db.EvvivioUserTokens
            .AsNoTracking()
            .Where(x => x.AccessToken == token)
            .Select(ut => ut.UserId)
            .FirstOrDefaultAsync(cToken);
    }

    /// <summary>
    /// A path fragment and method pair for _getUrl; the POST check reads only Path.
    /// </summary>
    struct Url
    {
        public Url(string path, string method)
        {
            Path = path;
            Method = method;
        }

        public string Path { get; set; }
        public string Method { get; set; }
    }

    /// <summary>
    /// Body of the datasource-checktables call, mapped from snake_case JSON names; used to mask
    /// Params before reserializing.
    /// </summary>
    private sealed class CheckTablesBody
    {
        [JsonPropertyName("datasource_type_id")]
        public int DataSourceTypeId { get; set; }

        [JsonPropertyName("datasource_id")]
        public int DataSourceId { get; set; }

        [JsonPropertyName("params")]
        public Dictionary<string, string> Params { get; set; }
    }
}
