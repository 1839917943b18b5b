/*
 * Controls access to themes by reusing the base checker's rules and then withdrawing Update and
 * Delete for default or system themes, both in per-theme operation lists and in query filters. The
 * single-theme CheckAsync runs the theme through the same query filter, so both paths give the
 * same answer.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.Access.Checkers;

/// <summary>
/// The allowed operations are read from the resource service's modifier map for ResourceType.Theme
/// when the checker is constructed.
/// </summary>
public sealed class ThemeAccessChecker(ZaldeTecDatabaseContext dbContext, IUsersService usersService,
    IResourceService resourceService)
    : AccessCheckerBase<Theme, int>(ResourceType.Theme,
        resourceService.GetResourceTypeModifiers()[ResourceType.Theme], dbContext, usersService)
{
    public override async Task<bool> CheckAsync(Theme resource, AllowOperationType accessOperation,
        string? userId = null, CancellationToken cToken = default)
    {
        // A null theme is refused with an exception for Update and Delete; any other operation is
        // passed on to the base check with the null.
        if (resource is null)
        {
            if (accessOperation is AllowOperationType.Update or AllowOperationType.Delete)
            {
                throw new NotSupportedException("Theme is null");
            }

            return await base.CheckAsync(resource!, accessOperation, userId, cToken);
        }

        userId = await PrepareUserIdAsync(userId);

        // Wraps the theme in a one-element queryable and tests whether it survives
        // AddAccessFilterAsync; for example, a system theme asked for Update yields false.
        var availableResources = await AddAccessFilterAsync(resource.ToArraySingleElement().AsQueryable(),
            accessOperation, userId, cToken);

        return availableResources.Contains(resource);
    }

    public override async Task<IEnumerable<AllowOperationType>> GetAccessOperationsAsync(Theme resource,
        string? userId = null,
        CancellationToken cToken = default)
    {
        var availableOperations =
            await GetAccessOperationsAsync(resource.ToArraySingleElement().AsQueryable(), userId, cToken);

        // Indexes by the theme itself, so the result depends on the queryable overload returning
        // an entry for it.
        return availableOperations[resource];
    }

    public override async Task<Dictionary<Theme, IEnumerable<AllowOperationType>>> GetAccessOperationsAsync(
        IQueryable<Theme> resources, string? userId = null, CancellationToken cToken = default)
    {
        var operations = await base.GetAccessOperationsAsync(resources, userId, cToken);

        foreach (var operation in operations)
        {
            var theme = operation.Key;
            if (theme is null)
            {
                continue;
            }

            // Update and Delete are removed through a lazy Where over the base list; every other
            // operation is kept.
            if (theme.IsDefault || theme.IsSystem)
            {
                operations[theme] = operation.Value.Where(allowOperation =>
                    allowOperation != AllowOperationType.Delete && allowOperation != AllowOperationType.Update);
            }
        }

        return operations;
    }

    public override async Task<IQueryable<Theme>> AddAccessFilterAsync(IQueryable<Theme> resourcesQuery,
        AllowOperationType accessOperation, string? userId = null, CancellationToken cToken = default)
    {
        userId = await PrepareUserIdAsync(userId);

        // The base filter applies first; Update and Delete then also exclude default and system
        // themes.
        var result = await base.AddAccessFilterAsync(resourcesQuery, accessOperation, userId, cToken);

        switch (accessOperation)
        {
            case AllowOperationType.Update:
                result = result.Where(x => !x.IsDefault && !x.IsSystem);

                break;

            case AllowOperationType.Delete:
                result = result.Where(x => !x.IsDefault && !x.IsSystem);

                break;
        }

        return result;
    }
}
