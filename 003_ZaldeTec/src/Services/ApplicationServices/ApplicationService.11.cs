/*
 * Implements three ApplicationService operations over the EF Core context _db, the app, directory
 * and access repositories, and the users service. The admin listing projects every application to
 * a DTO and looks up owner and directory-owner user names in one batched call. It then applies
 * search, filter, ordering and paging in memory. The visualization lookup returns the
 * visualizations the current user has linked to one application. The upsert creates or updates the
 * local Application row that matches an app fetched by id, can mark its directory for publishing,
 * and grants access relationships to users of the app's viewer roles; every method turns any
 * exception into an error result instead of throwing.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Query;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.Models;
using AutoMapper.QueryableExtensions;


namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationService : IApplicationService
{
    public async Task<IOperationResult<PagedList<AdminPageApplicationDto>>> GetAdminPageApplicationsAsync(
        ApplicationPageRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // All applications are materialized here and paged only at the end, so search, filter
            // and ordering run over the names filled in by the loop below.
            var applications = await _db.Applications
                .Include(d => d.Directory)
                .OrderByDescending(x => x.DateCreated, OrderMode.Descending)
                .AsQueryable()
                .ProjectTo<AdminPageApplicationDto>(_mapper.ConfigurationProvider)
                .ToListAsync(cancellationToken);

            // Owner and directory-owner ids go into one distinct set so that users are fetched in
            // a single call; null ids can be part of this set.
            var userIds = applications.SelectMany(a => new List<string?> { a.OwnerId, a.DirectoryOwnerId }).Distinct();
            var users = await _usersService.GetUsersByIdsAsync(userIds, cancellationToken);

            // ToDictionary throws if two returned users share an Id, and the catch below turns
            // that into an error result.
            var userDict = users.ToDictionary(x => x.Id, x => x.UserName);

            foreach (var app in applications)
            {
                // An id with no matching user gets an empty name rather than staying null.
                if (app.OwnerId != null)
                    app.OwnerName = userDict.TryGetValue(app.OwnerId, out var ownerName) ? ownerName : string.Empty;

                if (app.DirectoryOwnerId != null)
                    app.DirectoryOwnerName = userDict.TryGetValue(app.DirectoryOwnerId, out var dirOwnerName) ? dirOwnerName : string.Empty;
                
                if (app.IsDirectoryPersonal)
                {
                    // Owner name "admin" gives "admin (Personal)" with the localized word; an
                    // empty owner name gives " (Personal)", which Trim turns into "(Personal)".
                    app.DirectoryName = $"{app.DirectoryOwnerName} ({_sharedLocalizer["Personal"]})".Trim();
                }
            }

            // The request drives the global search, the filter, the ordering and the page
            // selection over the in-memory list.
            return OperationResult.Success(
                applications
                    .AsQueryable()
                    .ApplySearchFilter(request, global: true)
                    .ApplyFilter(request)
                    .ApplyOrdering(request)
                    .ToPagedList(request)
            );
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<AdminPageApplicationDto>>(e);
        }
    }

    public async Task<IOperationResult<IEnumerable<Visualization>>> GetVisualsByAppIdAsync(
        Guid applicationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var application = await _appRepo.GetAppAsync(applicationId, cancellationToken);
            var userId = await _usersService.GetCurrentUserIdAsync();
            // Only links stored for the current user count, so two users can get different
            // visualizations for the same application.
            var ids = await _db.ApplicationVisualization
                .Where(x => x.UserId == userId && x.ApplicationsId == application.Id)
                .Select(x => x.VisualizationsId)
                .ToListAsync(cancellationToken);

            // A second query loads the entities for the collected ids; an empty id list yields an
            // empty result.
            var visualizations = await _db.Visualizations.Where(x => ids.Contains(x.Id)).ToListAsync(cancellationToken);

            return OperationResult.Success(visualizations);
        }
        catch (Exception e)
        {
            return OperationResult.Error<IEnumerable<Visualization>>(e);
        }
    }

    public async Task<IOperationResult<Application>> UpsertApplicationAsync(
        int applicationId,
        int directoryId,
        bool overrideApplication,
        bool needPublish,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var app = await _appRepo.GetAppAsync(applicationId, cancellationToken);
            var directory = await _dirRepo.GetDirAsync(directoryId, cancellationToken);
            // The match is on NetAppId, the fetched app's id, not on the local key; AsNoTracking
            // is why the copy made below is attached later with Update.
            var existing = await _db.Applications.AsNoTracking()
                .FirstOrDefaultAsync(a => a.NetAppId == app.Id, cancellationToken);
            // A new row records the creation time and the current user as owner; an existing row
            // is copied with a with expression, which keeps its values and stamps the modification
            // time.
            var appEntity = existing is null
                ? new Application
                {
                    DateCreated = DateTime.Now,
                    OwnerId = await CurrentUserId().ConfigureAwait(false)
                }
                : existing with
                {
                    ModificationDate = DateTime.Now,
                    ModifiedBy = app.CreatedBy
                };

            // Override replaces the description outright and reassigns Owner; otherwise the
            // incoming and stored descriptions, both stripped of HTML, are combined by
            // removeOldHtml.
            if (overrideApplication)
            {
                appEntity.Description = RemoveHtmlTags(app.Description);
                appEntity.Owner = app.CreatedBy;
                appEntity.ModifiedBy = app.CreatedBy;
                appEntity.ModificationDate = DateTime.Now;
            }
            else
            {
                appEntity.Description = removeOldHtml(RemoveHtmlTags(app.Description), RemoveHtmlTags(appEntity.Description));
                appEntity.ModifiedBy = app.CreatedBy;
            }

            appEntity.Name = app.Name;
            appEntity.RegDate = app.RegDate;
            
            appEntity.Rename = app.Rename;
            appEntity.ApplicationTypeId = app.ApplicationTypeId;
            appEntity.CreatedBy = app.CreatedBy;
            appEntity.NetAppId = app.Id;
            appEntity.NetAppUuid = app.NetAppId;
            appEntity.DirectoryId = directory.Id;
            appEntity.DirectoryOwnerId = directory.OwnerId;


            // Only an Unpublished directory moves to NotPublished; any other status is left
            // unchanged.
            if (needPublish && directory.PublishStatusId == (int)PublishStatus.Unpublished)
            {
                directory.PublishStatusId = (int)PublishStatus.NotPublished;
                await _dirRepo.PutDirAsync(directory);
            }


            // The existing lookup decides between insert and update; both calls only stage the
            // change on _db here.
            if (existing is null)
                await _db.Applications.AddAsync(appEntity, cancellationToken);
            else
                _db.Applications.Update(appEntity);

            var accessRelationships = new List<AccessRelationship>();

            var currentRelationships = await _accessRepo.GetAccessRelationshipsAsync(cancellationToken);
            // Users who already have an access relationship for this application id are skipped,
            // so a repeated upsert does not add a second row for them.
            var currentUsers = currentRelationships.Where(x =>
                                       x.AccessEntityType == EntityType.Application &&
                                       x.AccessEntityId == applicationId)
                                   .Select(x => x.UserId)
                               ?? [];

            // Each user of each viewer role becomes a relationship that stores the role as
            // AccessRoleId; relationships are keyed by the applicationId argument, not by
            // appEntity.Id.
            foreach (var role in app.ViewerRoles)
                accessRelationships.AddRange(await _usersService.GetUsersByRoleAsync(role, cancellationToken)
                    .ContinueWith(
                        task => task.Result.Where(x => !currentUsers.Contains(x.Id))
                            .Select(x => new AccessRelationship
                            {
                                UserId = x.Id,
                                AccessEntityId = applicationId,
                                AccessEntityType = EntityType.Application,
                                AccessRoleId = role,
                            }), cancellationToken));

            var result = await _accessRepo.AddAccessRelationshipsAsync(accessRelationships, cancellationToken);

            // Returns the staged entity together with the success result.
            return OperationResult.Success(appEntity);
        }
        catch (Exception e)
        {
            return OperationResult.Error<Application>(e);
        }
    }
}
