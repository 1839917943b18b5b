/*
 * Resolves and authorizes anonymous "ticket" users, whose rights come from a single
 * shared-resource row whose Ticket equals their bearer token. Static helpers spot such users by
 * the Name claim of a principal or JWT. TryGetUserTicket takes the token from the current
 * request's Authorization header and accepts it only if a shared resource carries that ticket.
 * ValidateTicketAsync decides whether the ticket is usable right now. CheckByTicketAsync and
 * GetAllowedSharedResourcesByTicketAsync both call it first, then reload the same row and map its
 * application, dashboard, item and directory ids to the resources it permits, granting read access
 * only.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ReadAllowedSharedResourcesInfo = ZaldeTec.Services.Access.Checkers.Base.ScopeUserInfo.ReadAllowedSharedResourcesInfo;

namespace ZaldeTec.Services.Access;

using SharedResource = ZaldeTec.Database.Entities.SharedResource;

public class TicketUserAccessor: ITicketUserProvider, ITicketUserValidator, ITicketUserAccessChecker
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Holds only Read, which matches the check at the top of CheckByTicketAsync.
    /// GetAllowedOperations returns this same array instance.
    /// </summary>
    private readonly AllowOperationType?[] TicketUserAllowOperations = [AllowOperationType.Read];

    public TicketUserAccessor(ZaldeTecDatabaseContext dbContext, IHttpContextAccessor httpContextAccessor)
    {
        _dbContext = dbContext;
        _httpContextAccessor = httpContextAccessor;
    }

    public static bool IsTicketUser(ClaimsPrincipal? user) =>
        user?.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value == "TicketUser";

    public static bool IsTicketUser(JwtSecurityToken token) =>
        token.Claims.FirstOrDefault(x => x.Type == ClaimTypes.Name)?.Value == "TicketUser";

    /// <summary>
    /// The argument may be a full Authorization header value, and Parser pulls the token out of it
    /// before the JWT is built from it.
    /// </summary>
    public static bool IsTicketUser(string? token) =>
        IsTicketUser(new JwtSecurityToken(Parser.GetTokenFromAuthHeaderValueOrDefault(token)));

    public bool TryGetUserTicket(ClaimsPrincipal user, out string ticket)
    {
        ticket = string.Empty;

        // Uses the same Name-claim test as the static helpers, but with explicit ordinal
        // comparison.
        if (!string.Equals(user.Claims.FirstOrDefault(x =>
                string.Equals(x.Type, ClaimTypes.Name, StringComparison.Ordinal))?.Value, "TicketUser",
                StringComparison.Ordinal))
        {
            return false;
        }

        // The ticket is the raw bearer token itself, so the whole token string must equal a
        // SharedResources.Ticket value.
        var token = Parser.GetTokenFromAuthHeaderValueOrDefault(_httpContextAccessor?.HttpContext?.Request.Headers.Authorization);

        if (string.IsNullOrEmpty(token))
        {
            return false;
        }

        // Only the row's existence is checked here; whether it is enabled, needs auth or has
        // expired is left to ValidateTicketAsync.
        if (_dbContext.SharedResources.FirstOrDefault(x => x.Ticket == token) != null)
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

       // With no HttpContext, such as outside a request, this returns false and the ticket stays
       // empty.
       return user != null && TryGetUserTicket(user!, out ticket);
    }

    public async Task<bool> ValidateTicketAsync(string? ticket, CancellationToken cToken = default)
    {
        var isValid = false;

        if (!string.IsNullOrWhiteSpace(ticket))
        {
            var sharedResource = await _dbContext.SharedResources.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Ticket == ticket, cToken);

            // A ticket is valid only if the row exists, is enabled, does not require
            // authentication, and either has no date limit or a limit later than now in UTC. The
            // comparison is strict, so a DateLimit exactly equal to now fails.
            isValid = sharedResource != null 
                      && sharedResource.IsEnabled 
                      && !sharedResource.IsAuthNeeded
                      && (!sharedResource.IsDateLimited || sharedResource.DateLimit > DateTime.UtcNow);
        }
        
        return isValid;
    }

    public async Task<bool> CheckByTicketAsync<T>(ResourceType resourceType, T resourceId,
        AllowOperationType accessOperation, string ticket, CancellationToken cToken = default)
    {
        // Any operation other than Read is denied before the database is touched.
        if (accessOperation != AllowOperationType.Read || !await ValidateTicketAsync(ticket, cToken))
        {
            return false;
        }

        // The row is fetched again, and the null-forgiving operators below rely on validation
        // having just found it.
        var sharedResource = await _dbContext.SharedResources.AsNoTracking()
                         .FirstOrDefaultAsync(x => x.Ticket == ticket, cToken);

        // resourceId goes through Convert.ChangeType to int, so for example the string "42"
        // becomes 42. Application, DashboardItem and Directory are plain id comparisons,
        // Dashboard, DataSet and Theme need further queries, and any other resource type is
        // denied.
        bool checkAllow = resourceType switch
        {
            ResourceType.Application => (int)Convert.ChangeType(resourceId, typeof(int))! == sharedResource!.ApplicationId,
            ResourceType.Dashboard => await CheckDashboardAccess(sharedResource!, (int)Convert.ChangeType(resourceId, typeof(int))!),
            ResourceType.DashboardItem => (int)Convert.ChangeType(resourceId, typeof(int))! == sharedResource!.DashboardItemId,
            ResourceType.Directory => (int)Convert.ChangeType(resourceId, typeof(int))! == sharedResource!.DirectoryId,
            ResourceType.DataSet => await CheckDatasetAccessAsync(sharedResource!.ApplicationId, (int)Convert.ChangeType(resourceId, typeof(int))!),
            ResourceType.Theme => await CheckThemeAccessAsync(sharedResource!.ApplicationId, (int)Convert.ChangeType(resourceId, typeof(int))!),
            _ => false
        };

        return checkAllow;
    }
    
    public async System.Threading.Tasks.Task<ReadAllowedSharedResourcesInfo> GetAllowedSharedResourcesByTicketAsync(
        string ticket, CancellationToken cToken = default)
    {
        if (!await ValidateTicketAsync(ticket, cToken))
        {
            return ReadAllowedSharedResourcesInfo.Empty();
        }

        var sharedResource = await _dbContext.SharedResources.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Ticket == ticket, cToken);

        var dashboardIds = new List<int>();

        // A null DashboardId means the ticket shares the whole application, so every dashboard of
        // that application is allowed.
        if (sharedResource!.DashboardId is null)
        {
            dashboardIds = await _dbContext.Dashboards
                .Where(x => x.Application.Id == sharedResource.ApplicationId)
                .Select(x => x.Id).ToListAsync(cToken);
        }

        var datasets = await _dbContext.ApplicationDataSets
            .Where(x => x.Application.Id == sharedResource.ApplicationId)
            .Select(x => x.DataSetId).ToListAsync(cToken);

        // DashboardItemIds is empty when no item is set. DataSetIds always lists all of the
        // application's datasets, even when the ticket covers a single dashboard.
        var result = new ReadAllowedSharedResourcesInfo
        {
            ApplicationIds = [sharedResource.ApplicationId],
            DashboardIds = sharedResource.DashboardId is null ? dashboardIds : [sharedResource.DashboardId.Value],
            DashboardItemIds = sharedResource.DashboardItemId is null ? [] : [sharedResource.DashboardItemId.Value],
            DirectoryIds = [sharedResource.DirectoryId],
            DataSetIds = datasets
        };

        return result;
    }

    private async Task<bool> CheckDashboardAccess(SharedResource sharedResource, int dashboardId)
    {
        // A ticket tied to one dashboard matches only that id; otherwise any dashboard of the
        // ticket's application is allowed.
        if (sharedResource.DashboardId != null) return sharedResource.DashboardId == dashboardId;
        var dashboardIds = await _dbContext.Dashboards
                                   .Where(x => x.Application.Id == sharedResource.ApplicationId)
                                   .AsNoTracking()
                                   .Select(x => x.Id).ToListAsync();
        return dashboardIds.Contains(dashboardId);
    }

    private async Task<bool> CheckDatasetAccessAsync(int applicationId, int datasetId)
    {
        // Loads the linked DataSet entities and then searches their ids in memory. The result is
        // false when the application has no datasets.
        var datasets = await _dbContext.ApplicationDataSets
            .Where(x => x.Application.Id == applicationId)
            .Select(x => x.DataSet).ToListAsync();
            
        return (!datasets.IsNullOrEmpty() && datasets.Exists(x => x.Id == datasetId));
    }

    private async Task<bool> CheckThemeAccessAsync(int applicationId, int themeId)
    {
        // A theme is readable only if it is the selected theme in some view-settings row of the
        // ticket's application.
        bool exists = await _dbContext.ApplicationViewSettings.AnyAsync(x =>
            x.ApplicationId == applicationId && x.SelectedThemeId == themeId);
        
        return exists;
    }
    public AllowOperationType?[] GetAllowedOperations() => TicketUserAllowOperations;
}
