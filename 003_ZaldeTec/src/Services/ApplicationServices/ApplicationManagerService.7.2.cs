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
        if (applicationIds == null || dirrectoryIds == null)
            return OperationResult.Error<List<Application>>(new ArgumentException());
        
        // Directory is loaded here because the access check below reads each application's
        // directory type.
        var applications = await _db.Applications
            .Include(a => a.Directory)
            .Where(a => applicationIds.Contains(a.ExternalId))
            .ToListAsync();

        // Only App-type directories count, so an id of any other directory type gives NotFound.
        var directories = await _db.Directories
            .Where(d => dirrectoryIds.Contains(d.Id) &&
                        d.DirectoryType == DirectoryType.App)
            .ToListAsync();

        //Проверяем найдены ли объекты в базе данных
        if (applicationIds.Count != applications.Count || !dirrectoryIds.All(id => directories.Exists(d => d.Id == id)))
            return OperationResult.NotFound<List<Application>>();
        
        // One application built with the new query builder rejects the whole batch, before any
        // access check.
        if (applications.Exists(a => a.UsedNewQueryBuilder))
            return OperationResult.Error<List<Application>>(new InvalidOperationForApplicationUsedNewQbException());
        
        // Admin rights apply only through the admin API; otherwise the admin lookup is skipped.
        var isAdmin = isAdminApi && await _adminAccessService.IsMethodAccessible(AdminPageType.Applications, AllowOperationType.Update, userId);

        // A non-admin may move only applications that all sit in Personal directories, and needs
        // Publish rights on every application or on every target directory.
        if (!isAdmin && !(applications.All(a => a.Directory.DirectoryType == DirectoryType.Personal) &&
                         (await _accessCheckerFacade.CheckAllAccessResourcesAsync(applications, AllowOperationType.Publish, userId)
                                       || await _accessCheckerFacade.CheckAllAccessResourcesAsync(directories, AllowOperationType.Publish, userId))))
                return OperationResult.AccessDenied<List<Application>>();


        var response = await _applicationService.MoveApplicationsAsync(userId, applicationIds, dirrectoryIds, overrideApplication, isAdmin);

        return response;
    }

    public async Task<IOperationResult> EditAppRelatedDataAsync(ApplicationRelatedDataViewModel applicationParameters, bool isAdmin, string userId, CancellationToken cToken)
    {
        Application? application = await _db.Applications
            .Include(a => a.Directory)
                .ThenInclude(d => d.ParentDirectory)
            .Include(a => a.Creater)
            .ProjectTo<Application>(_mapper.ConfigurationProvider)
            .SingleOrDefaultAsync(a => a.ExternalId == applicationParameters.ExternalId);

        var isAccessibleAdminEditing = isAdmin && await _adminAccessService.IsResourceAccessibleByAdmin(
            AdminPageType.Applications, null,
            AllowOperationType.Update, userId);

        // An admin without editing rights gets NotFound, not AccessDenied.
        if (application == null || isAdmin && !isAccessibleAdminEditing)
        {
            return OperationResult.NotFound();
        }

        // An admin with editing rights skips the per-application Edit check.
        if (!isAccessibleAdminEditing && !(await _accessCheckerFacade.CheckAccessResourceAsync(application, AllowOperationType.Update, userId, cToken)))
            return OperationResult.AccessDenied();

        (application.Title, application.Description) = (
            applicationParameters.Title, applicationParameters.Description);

        var response = await _applicationService.EditApplicationRelativeData(application);

        return response;
    }
}
