/*
 * Exports data sets by name, and imports applications from an export view model into the database.
 * The single-application path takes the first application view and narrows the export view to it.
 * It applies the request's name, description and icon choices, maps exported data set ids to
 * existing ones, and finds the owner's directory of type 1. The multi-application path checks that
 * every target directory exists, and that data sources are present when their export is requested,
 * then narrows the view to the listed applications. Both paths build a fresh ImportDataCollections
 * from the context and pass it to ProcessImportApplicationsAsync, which does the actual import.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

using Microsoft.AspNetCore.Localization;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Clickhouse;
using ZaldeTec.Core.Infrastructure.Attributes.DependencyInjection;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DataBaseContexts;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Import;
using ZaldeTec.Exceptions.Extensions;
using ZaldeTec.Models;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Models.Links;
using ZaldeTec.Models.Relations;
using ZaldeTec.Resources;
using ZaldeTec.Services.Commands;
using ZaldeTec.Services.Concrete.Users;
using ZaldeTec.Services.Infrastructure;
using ZaldeTec.Services.Infrastructure.Commands;
using ZaldeTec.Services.Infrastructure.Relations;
using ZaldeTec.Services.Infrastructure.Data.AdditionalModels;
using ZaldeTec.Services.SecurityServices;
using ZaldeTec.Services.Users;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.ApplicationImportViewModels;
using ZaldeTec.ViewModels.DataModeling;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Infrastructure.SecurityServices;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// Отвечает за создание/обновление/удаление приложений
/// </summary>
public sealed partial class ApplicationImporter : IAppImporter
{
    /// <summary>
    /// Экпортирует данные <see cref="DataSet"/> по именам наборов данных <paramref name="names"/>
    /// </summary>
    public async Task<IOperationResult<Dictionary<string, DataSet>>> ExportDataSetsByNamesAsync(
        string[] names,
        CancellationToken cToken = default)
    {
        // An empty name list returns an empty dictionary without querying the database.
        if (!names.Any()) return OperationResult.Success(new Dictionary<string, DataSet>());
        // A single null or whitespace name fails the whole call before any query runs.
        if (names.Any(string.IsNullOrWhiteSpace))
            return OperationResult.Error<Dictionary<string, DataSet>>(new Exception("Имя набора данных не может быть пустым."));

        // Names with no matching data set are simply missing from the result rather than reported
        // as errors.
        var dataSets = await _db
            .DataSets
            .Where(ds => names.Contains(ds.Name))
            .ToListAsync(cToken);

        // Every matched row's Name equals one of the non-blank inputs, so the keys are non-null;
        // if two stored data sets share a name, ToDictionary throws.
        return OperationResult.Success(dataSets.ToDictionary(ds => ds.Name!, ds => ds));
    }

    /// <summary>
    /// Импортирует одно приложение
    /// </summary>
    /// <param name="importModel">Представление для импорта приложения</param>
    /// <param name="applicationsExportView">Представление модели экспорта приложения</param>
    public async Task<IOperationResult> ImportSingleApplicationAsync(
        ApplicationImportRequestModel importModel,
        ApplicationsExportViewModel applicationsExportView,
        CancellationToken cToken = default)
    {
        // Any exception, including one from the directory lookup below, is logged and returned as
        // an error result instead of being rethrown.
        try
        {
            // A null or empty OwnerId in the request falls back to the current user.
            var ownerId = !string.IsNullOrEmpty(importModel.OwnerId)
                ? importModel.OwnerId
                : await _usersService.GetCurrentUserIdAsync(cToken);

            var ownerModel = await _usersService.GetUserByIdAsync(ownerId);

            if (ownerModel == null)
                return OperationResult.Error(new Exception(_localizer["UserIsNotFound"].ToString()));

            // This check guards the index [0] below against an empty list.
            if (!applicationsExportView.ApplicationViews.Any())
                return OperationResult.NotFound(
                    new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"].ToString()));

            // Only the first application view is imported; any others in the export are ignored.
            var app = applicationsExportView
                .ApplicationViews[0];
                
            // Filtering the view to this one id drops the related data of every other exported
            // application before processing.
            applicationsExportView.FilterByApplicationIds(app.Id.ToArraySingleElement());
            
            app.Name = importModel.Name;
            // When ImportDescription or ImportIcon is false, the value is cleared, so the imported
            // application has no description or icon.
            app.Description = importModel.ImportDescription ? app.Description : null;
            app.Icon = importModel.ImportIcon ? app.Icon : null;

            // признак экспорта источника данных
            var hasDataSources = !applicationsExportView.ApplicationDataSetViews.IsNullOrEmpty();

            //Работа с коллекциями
            var i = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

            // Only request data sets that point at an existing data set are mapped; TryAdd keeps
            // the first mapping if the same Id appears twice.
            foreach (var e in importModel.Datasets.Where(e => e.ExistentDatasetId.HasValue))
            {
                i.ExistingDatasetIds.TryAdd(e.Id, e.ExistentDatasetId!.Value);
            }
            // FirstAsync throws when the owner has no directory of type 1; the catch above turns
            // that into an error result.
            var dirId = await _db.Directories.
                Where(e=> (int)e.DirectoryType == 1 && 
                e.OwnerId == ownerId
                ).Select(e=> e.Id)
                .FirstAsync(cToken);
            


            // The imported application is placed in the owner's directory found above, and
            // security rules are imported whenever the view contains any.
            return await ProcessImportApplicationsAsync(ownerId, new List<AppImportInfo>(capacity: 1)
            {
                new()
                {
                    Id = app.Id,
                    DirectoryId = dirId,
                }
            },
            applicationsExportView,
            hasDataSources,
            applicationsExportView.SecurityRuleExportViews.Any(),
            importModel.FileName,
            cToken,
            i);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при импорте приложения");
            return OperationResult.Error(ex);
        }        
    }

    /// <summary>
    /// Импортирует приложения
    /// </summary>
    /// <param name="applications">Список приложений</param>
    /// <param name="applicationsExportView">Представление модели экспорта приложения</param>
    /// <param name="needDataSourceExport">Признак необходимости экспорта источника данных</param>
    /// <param name="exportSecurityRules">Признак необходимости экспорта описания безопасности приложения</param>
    public async Task<IOperationResult> ImportApplicationsAsync(
        string ownerId,
        List<AppImportInfo> applications,
        ApplicationsExportViewModel applicationsExportView,
        bool needDataSourceExport,
        bool exportSecurityRules,
        string fileName,
        CancellationToken cToken = default)
    {
        // Distinct lets the count comparison below hold when several applications share a
        // directory.
        var directoryIds = applications.Select(s => s.DirectoryId).Distinct().ToList();

        var checkExistenceDirectoryIds = await _db.Directories
            .Where(w => directoryIds.Contains(w.Id))
            .Select(s => s.Id)
            .ToListAsync(cToken);

        // For example, if the requested ids are [3, 5] and only 3 exists, the counts differ and
        // the error lists "5".
        if (checkExistenceDirectoryIds.Count != directoryIds.Count)
        {
            var doesNotExistDirIds = directoryIds.Where(x => !checkExistenceDirectoryIds.Contains(x)).ToArray();
            var result = String.Join(", ", Array.ConvertAll(doesNotExistDirIds, x => x.ToString()));

            return OperationResult.Error(new DirectoryDoesNotExistException(
                _localizer["DirectoryDoesNotExist", result].ToString()));
        }

        // The request fails if data source export is wanted but the view holds no data source
        // views.
        if (applicationsExportView.DataSourceViews.Count() == 0 & needDataSourceExport == true)
        {
            return OperationResult.Error(new DirectoryDoesNotExistException(
                _localizer["ErrorDataSourceExport"].ToString()));
        }

        var i = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

        // Narrowing the view to the requested application ids keeps the data of unlisted
        // applications out of the import.
        applicationsExportView.FilterByApplicationIds(applications.Select(s => s.Id));

        return await ProcessImportApplicationsAsync(
            ownerId,
            applications,
            applicationsExportView,
            needDataSourceExport,
            exportSecurityRules,
            fileName,
            cToken,
            i);
    }
}
