/*
 * Recognises ticket users and gives them read-only access through tickets stored on shared
 * resources. A ticket user has a Name claim equal to the literal TicketUser. The ticket is the
 * bearer token from the request's Authorization header and must match a SharedResources row.
 * ValidateTicketAsync decides whether a ticket is currently usable. CheckByTicketAsync runs that
 * check first and then matches the requested resource against the ids on the shared resource.
 */
using System.Security.Claims;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Access.Interfaces;

namespace ZaldeTec.Services.Access;

public class TicketUserAccessor: ITicketUserProvider, ITicketUserValidator, ITicketUserAccessChecker
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IHttpContextAccessor _httpContextAccessor;

    private readonly AllowOperationType?[] TicketUserAllowOperations = { AllowOperationType.Read };

    public TicketUserAccessor(
        ZaldeTecDatabaseContext dbContext,
        IHttpContextAccessor httpContextAccessor)
    {
        _dbContext = dbContext;
        _httpContextAccessor = httpContextAccessor;
    }

    public static bool IsTicketUser(ClaimsPrincipal user) =>
        user?.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value == "TicketUser";

    public static bool IsTicketUser(System.IdentityModel.Tokens.Jwt.JwtSecurityToken token) =>
        token.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value == "TicketUser";

    /// <summary>
    /// The JwtSecurityToken constructor parses the token without validating its signature before
    /// the claim is read, and throws on a malformed token.
    /// </summary>
    public static bool IsTicketUser(string token) =>
        IsTicketUser(new System.IdentityModel.Tokens.Jwt.JwtSecurityToken(Parser.GetTokenFromAuthHeaderValueOrDefault(token)));

    public bool TryGetUserTicket(ClaimsPrincipal user, out string ticket)
    {
        ticket = string.Empty;

        if (user == null)
        {
            return false;
        }

        if (user.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value != "TicketUser")
        {
            return false;
        }

        // The token comes from the current request, not from the passed principal, so this needs
        // an active HTTP context to succeed.
        var rawToken = _httpContextAccessor?.HttpContext?.Request.Headers.Authorization.ToString();
        var token = Parser.GetTokenFromAuthHeaderValueOrDefault(rawToken);
        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        // Only the existence of a row with this ticket is checked here; enabled state and date
        // limit are checked in ValidateTicketAsync.
        var sharedResource = _dbContext.SharedResources.FirstOrDefault(x => x.Ticket == token);
        if (sharedResource != null)
        {
            ticket = token;
            return true;
        }

        return false;
    }

    public bool TryGetUserTicket(out string ticket)
    {
        ticket = string.Empty;

        var user = _httpContextAccessor?.HttpContext?.User;
        return user != null && TryGetUserTicket(user, out ticket);
    }

    public async Task<bool> ValidateTicketAsync(string ticket, CancellationToken cToken = default)
    {
        bool isValid = false;

        if (!string.IsNullOrWhiteSpace(ticket))
        {
            var sharedResource = await _dbContext.SharedResources.AsNoTracking().FirstOrDefaultAsync(x => x.Ticket == ticket);
            // Valid only if the row exists, is enabled and needs no authentication; a date-limited
            // one also needs DateLimit after the current UTC time, e.g. a limit one hour ago makes
            // it invalid.
            isValid = sharedResource is { IsEnabled: true, IsAuthNeeded: false } && sharedResource.IsDateLimited ? sharedResource.DateLimit > DateTime.UtcNow : sharedResource is { IsEnabled: true, IsAuthNeeded: false };
        }

        return isValid;
    }

    public async Task<bool> CheckByTicketAsync<T>(ResourceType resourceType, T resourceId, AllowOperationType accessOperation, string ticket, CancellationToken cToken = default)
    {
        // Only Read can be granted; other operations return false before any resource comparison.
        bool accessGranted = accessOperation == AllowOperationType.Read &&
            await ValidateTicketAsync(ticket, cToken);

        if (!accessGranted)
        {
            return false;
        }

        var sharedResource = await _dbContext.SharedResources.AsNoTracking().FirstOrDefaultAsync(x => x.Ticket == ticket, cToken);

        // resourceId is converted to int for every supported type, so a value that cannot convert
        // throws instead of returning false; other resource types are denied.
        accessGranted = resourceType switch
        {
            ResourceType.Application => (int)Convert.ChangeType(resourceId, typeof(int)) == sharedResource.ApplicationId,
            ResourceType.Dashboard => await CheckDashboardAccess(sharedResource, (int)Convert.ChangeType(resourceId, typeof(int))),
            ResourceType.DashboardItem => (int)Convert.ChangeType(resourceId, typeof(int)) == sharedResource.DashboardItemId,
            ResourceType.Directory => (int)Convert.ChangeType(resourceId, typeof(int)) == sharedResource.DirectoryId,
            ResourceType.DataSet => await CheckDatasetAccessAsync(sharedResource.ApplicationId, (int)Convert.ChangeType(resourceId, typeof(int))),
            _ => false
        };

        return accessGranted;
    }
    private async Task<bool> CheckDashboardAccess(SharedResource sharedResource, int dashboardId)
    {
        // A shared resource naming a dashboard grants only that one; otherwise every dashboard of
        // the shared application is allowed.
        if (sharedResource.DashboardId != null)
        {
            return sharedResource.DashboardId == dashboardId;
        }

        var allowedDashboards = await _dbContext.Dashboards.AsNoTracking()
                .Where(x => x.Application.Id == sharedResource.ApplicationId).Select(x => x.Id).ToListAsync();
        return allowedDashboards.Contains(dashboardId);
    }
    private async Task<bool> CheckDatasetAccessAsync(int applicationId, int datasetId)
    {
        // A dataset is allowed when it is linked to the shared application through
        // ApplicationDataSets.
        var allowedDataSets = await _dbContext.ApplicationDataSets.Where(x => x.Application.Id == applicationId)
            .Select(x => x.DataSet).ToListAsync();
        return !allowedDataSets.IsNullOrEmpty() && allowedDataSets.Exists(x => x.Id == datasetId);
    }

    public AllowOperationType?[] GetAllowedOperations()
    {
        // Returns the field's array instance itself, so callers share it with this object.
        return TicketUserAllowOperations;
    }
}
