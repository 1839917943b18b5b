/*
 * Deactivates active LDAP-linked users who were named as candidates but are missing from the
 * current import, and loads enabled LDAP connectors split into eager and lazy-load lists.
 * deactivateAbsentUsers selects users through the shared database context, logs a warning, then
 * hands their ids to the users service in one bulk call. getAllConnectorsLocal asks for the
 * connector count first and uses it as the page size, so a single page request returns every
 * connector. Each database or service step runs inside its own trace scope.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.DTO;
using Microsoft.EntityFrameworkCore;
using ZALDETEC.ExternalUserImport;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.Paginator;
using SharpGrip.FluentValidation.AutoValidation.Mvc.Results;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using Pager = ZaldeTec.ViewModels.Paginator.Pager;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Services;

public sealed partial class ImportUserService : IImportUserService
{
    private async Task deactivateAbsentUsers(
        IReadOnlyList<ZaldeTec.DTOs.UserConnectorDTOs.UpdatedUserInfo> actualUsers,
        IEnumerable<string> candidatesForDeactivation,
        CancellationToken cToken = default)
    {
        // User names are matched ignoring case, so "Alice" in the import keeps the stored user
        // "alice" active.
        var activeNames = actualUsers
            .Select(u => u.UserName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A null candidate list becomes an empty set, which makes the query below match nothing.
        var candidates = new HashSet<string>(candidatesForDeactivation ?? [], StringComparer.OrdinalIgnoreCase);

        UserDto[] toDeactivateUsers;
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Querying users to deactivate"))
        {
            // A user qualifies only if it is a candidate, absent from the imported users,
            // currently active and referenced by at least one LDAP connector. Users without an
            // LDAP reference are never selected.
            toDeactivateUsers = await _dbContext.Users
                .Where(u => candidates.Contains(u.UserName) && !activeNames.Contains(u.UserName) &&
                            u.IsActive &&
                            _dbContext.UserConnectorReferences.Any(r =>
                                r.UserId == u.Id && r.Connector.Type == UserConnectorType.Ldap))
                .Select(u => new UserDto(u.Id, u.UserName))
                .ToArrayAsync(cToken);
        }

        // Skips the warning and the bulk update when no user qualifies.
        if (toDeactivateUsers.Length == 0)
        {
            return;
        }

        _logger.LogWarning(
            "During the manual import process, the following users will be deactivated: {toDeactivateUserNames}.",
            string.Join(',', toDeactivateUsers.Select(u => u.UserName).ToArray()));

        using (_traceEventsLogger.DeriveTraceEventsLogScope("Deactivating users"))
        {
            // Only the selected ids are sent, all in one call with the flag argument false.
            await _usersService.BulkUpdateInactiveFieldForUsersAsync(
                toDeactivateUsers.Select(u => u.Id).ToArray(),
                false,
                cToken);
        }
    }

    private async Task<(IReadOnlyList<LdapUserConnector> conns, IReadOnlyList<LdapUserConnector> lazyConns)> getAllConnectorsLocal(
        bool includeLazy = false,
        CancellationToken cToken = default)
    {
        int count;
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Getting connectors count"))
        {
            var countResult = await _userConnectorService.GetConnectorsCountAsync(cToken);
            // A failed count or a count of zero returns two empty lists, and no connector query is
            // made.
            if (countResult.Status != StatusOperation.Success || countResult.Result == 0)
            {
                return (Array.Empty<LdapUserConnector>(), Array.Empty<LdapUserConnector>());
            }

            count = countResult.Result;
        }

        ZaldeTec.Core.Operations.IOperationResult<IEnumerable<LdapUserConnector>> conns;
        using (_traceEventsLogger.DeriveTraceEventsLogScope("Querying all connectors"))
        {
            // The page size equals the count on page 1, so 7 connectors come back as one page of
            // 7.
            conns = await _userConnectorService.GetAllConnectorsAsync(
                new BasePaginator
                {
                    Pager = new Pager { CountOnPage = count, CurrentPage = 1 },
                    SearchText = string.Empty
                },
                cToken);
        }

        // Disabled connectors are dropped, and grouping by the lazy-load flag yields at most two
        // keys.
        var groups = conns.Result
            .Where(c => c.Connector.IsEnabled)
            .GroupBy(c => c.UseLazyLoad)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<LdapUserConnector>)g.ToList());

        // A missing group becomes an empty list. Without includeLazy, lazy-load connectors appear
        // in neither list.
        var all = groups.GetValueOrDefault(false, Array.Empty<LdapUserConnector>());
        var lazy = includeLazy
            ? groups.GetValueOrDefault(true, Array.Empty<LdapUserConnector>())
            : Array.Empty<LdapUserConnector>();

        return (all, lazy);
    }
}
