/*
 * Checks permissions before moving applications between directories or saving an application's
 * related data, then hands the actual change to the application service. Each public method first
 * loads the entities from the database context and rejects missing ones. It then decides whether
 * the caller acts as an administrator and, if not, checks per-user access. Only then does it
 * forward the request together with the resolved admin flag.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.ApplicationServices;

public sealed partial class ApplicationManagerService
{
    /// <summary>
    /// Метод для перемещения приложений в другие директории
    /// </summary>
    /// <param name="applicationIds"> Список id приложений</param>
    /// <param name="dirrectoryIds">Список id директорий</param>
    /// <param name="overrideApplication">Признак перезаписи приложений</param>
    /// <returns>Результат операции</returns>
    public async Task<IOperationResult<List<Application>>> MoveApplicationsAsync(bool isAdminApi, string userId,  List<Guid> applicationIds, List<int> dirrectoryIds, bool overrideApplication)
    {
        // Only null lists are rejected here, so empty lists go on to the lookups below.
        if (applicationIds == null || dirrectoryIds == null)
            return OperationResult.Error<List<Application>>(new ArgumentException());
        
        // Directory is included because the access rule below reads each application's directory
        // type. Duplicate ids in the list make the count comparison fail and return NotFound.
        var applications = await _db.Applications
            .Include(a => a.Directory)
            .Where(a => applicationIds.Contains(a.ExternalId))
            .ToListAsync();

        // Only App-type (shared) directories count, so an id of any other directory type gives NotFound.
        var directories = await _db.Directories
            .Where(d => dirrectoryIds.Contains(d.Id) &&
                        d.DirectoryType == DirectoryType.Shared)
            .ToListAsync();

        //Проверяем найдены ли объекты в базе данных
        if (applicationIds.Count != applications.Count || !dirrectoryIds.All(id => directories.Exists(d => d.Id == id)))
            return OperationResult.NotFound<List<Application>>();
        
        // One application using the new query builder rejects the whole batch, so no application
        // is moved.
        if (applications.Exists(a => a.UsedNewQueryBuilder))
            return OperationResult.Error<List<Application>>(new InvalidOperationForApplicationUsedNewQbException());
        
        // Short-circuit: the admin-rights lookup runs only for calls made through the admin API.
        var isAdmin = isAdminApi && await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId);

        // A non-admin may move only applications that all sit in personal directories. The caller
        // also needs Publish access to every application, or else to every target directory.
        if (!isAdmin && !(applications.All(a => a.Directory.DirectoryType == DirectoryType.Personal) &&
                         (await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<Application, int>(applications, AllowOperationType.Publish)
                                       || await _accessCheckerFacade.WithUser(userId).CheckAllAccessResourcesAsync<Database.Entities.Directory, int>(directories, AllowOperationType.Publish))))
                return OperationResult.AccessDenied<List<Application>>();


        // isAdmin is forwarded so the service can apply the same admin decision.
        var response = await _applicationService.MoveApplicationsAsync(userId, applicationIds, dirrectoryIds, overrideApplication, isAdmin);

        return response;
    }

    /// <summary>
    /// Loads the tracked application, resolves admin editing rights, checks Update access for
    /// non-admins, then delegates the save.
    /// </summary>
    public async Task<IOperationResult> SaveApplicationRelatedDataAsync(ApplicationRelatedDataViewModel applicationParameters, string userId, bool isAdmin, CancellationToken cToken = default)
    {
        // The tracked entity is loaded with the links the related-data save compares and replaces.
        Application? application = await _db.Applications
            .Include(a => a.Directory)
            .Include(a => a.ApplicationDataSources)
            .Include(a => a.ApplicationDataSets)
            .SingleOrDefaultAsync(a => a.ExternalId == applicationParameters.ApplicationId, cToken);

        // Admin editing counts only when the caller claims admin and passes the admin-rights
        // check.
        var isAccessibleAdminEditing = isAdmin && await _adminAccessService.IsMethodAccessible(
            AdminPageType.Applications,
            AllowOperationType.Update, userId, cToken);

        // Because && binds tighter than ||, an admin caller without admin rights gets NotFound,
        // the same result as a missing application.
        if (application == null || isAdmin && !isAccessibleAdminEditing)
        {
            return OperationResult.NotFound();
        }

        // Without admin editing, the user needs Update access on this application.
        if (!isAccessibleAdminEditing && !(await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(application, AllowOperationType.Update, cToken)))
            return OperationResult.AccessDenied();

        var response = await _applicationService.SaveApplicationRelatedDataAsync(application, applicationParameters, cToken);

        return response;
    }
}
