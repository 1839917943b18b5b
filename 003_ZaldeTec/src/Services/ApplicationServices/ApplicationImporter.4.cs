/*
 * Imports one or more applications from an exported application model into the database and builds
 * a preview of what a single-application import would link to. The single-application import first
 * settles the owner, finds one of the owner's directories and maps exported datasets to existing
 * ones by the caller's choices. The multi-application import first checks that every target
 * directory exists. Both then hand the export model and a fresh ImportDataCollections to the
 * shared ImportApplicationsAsync overload. The preview and FetchDatasetsByNamesAsync match
 * exported datasets to stored ones by exact name.
 */
using FluentValidation.Results;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Import;
using ZaldeTec.Services.ApplicationServices.ApplicationImporting;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using System.Text.Json.Nodes;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices
{
    public sealed partial class ApplicationImporter : IApplicationImporter
    {

        public async Task<IOperationResult> ImportApplicationsAsync(ApplicationImportRequestModel importModel,
            ApplicationsExportViewModel applicationsExportView,
            CancellationToken cToken = default)
        {
            // Any exception thrown below, including FirstAsync finding no directory, is logged and
            // returned as an error result instead of propagating.
            try
            {
                string ownerId;

                // An explicit owner wins; an empty or null OwnerId falls back to the current user.
                if (!string.IsNullOrEmpty(importModel.OwnerId))
                {
                    ownerId = importModel.OwnerId;
                }
                else
                {
                    ownerId = await _usersService.GetCurrentUserIdAsync(cToken);
                }

                //Условия, что пользователь все таки есть
                if (await _usersService.GetUserByIdAsync(ownerId) is null)
                {
                    return OperationResult.Error(new Exception(_localizer["UserIsNotFound"].ToString()));
                }

                if (!applicationsExportView.ApplicationViews.Any())
                {
                    return OperationResult.NotFound<ApplicationNotFoundException>(new ApplicationNotFoundException(_localizer["ApplicationIsNotFound"].ToString()));
                }

                // Only the first exported application is imported, and only its id is passed to
                // FilterByApplicationIds.
                ApplicationExportView applicationExportView = applicationsExportView.ApplicationViews[0];

                applicationsExportView.FilterByApplicationIds(applicationExportView.Id.ToArraySingleElement());

                // The caller's name always replaces the exported one; description and icon are
                // kept only when their import flags are set, otherwise they are cleared to null.
                applicationExportView.Name = importModel.Name;
                applicationExportView.Description = importModel.ImportDescription ? applicationExportView.Description : null;
                applicationExportView.Icon = importModel.ImportIcon ? applicationExportView.Icon : null;

                // Data source export is requested only when the export carries dataset views.
                bool needDataSourceExport = !applicationsExportView.ApplicationDataSetViews.IsNullOrEmpty();

                ImportDataCollections importDataCollections = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

                // Each dataset the caller linked to an existing one is recorded as exported id to
                // existing database id; TryAdd keeps the first mapping if the same exported id
                // appears twice.
                foreach (var e in importModel.Datasets.Where(e => e.ExistentDatasetId.HasValue))
                {
                    importDataCollections.ExistingDatasetIds.TryAdd(e.Id, e.ExistentDatasetId.Value);
                }

                // FirstAsync throws when the owner has no directory matching this type, which
                // lands in the catch below.
                int directoryId = await _db.Directories.Where(e => (int)e.DirectoryType == 1 && e.OwnerId == ownerId).Select(e => e.Id).FirstAsync(cToken);

                return await ImportApplicationsAsync([new AppImportInfo() { Id = applicationExportView.Id, DirectoryId = directoryId }],
                    applicationsExportView,
                    ownerId,
                    importDataCollections,
                    needDataSourceExport,
                    importModel.FileName,
                    cToken);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Ошибка при импорте приложения");
                return OperationResult.Error(exception);
            }
        }

        public async Task<IOperationResult<ZaldeTec.ViewModels.Application.AdminPageViewModels.ApplicationImportPreviewResponseModel>> GetImportPreviewAsync(ApplicationsExportViewModel applicationsExportView, 
            string fileName,
            CancellationToken cToken = default)
        {
            if (!applicationsExportView.ApplicationViews.Any())
            {
                return OperationResult.NotFound<ZaldeTec.ViewModels.Application.AdminPageViewModels.ApplicationImportPreviewResponseModel>(new Exception(_localizer["ApplicationIsNotFound"].ToString()));
            }

            ApplicationExportView applicationExportView = applicationsExportView.ApplicationViews[0];

            // A preview needs at least one data source view; without any, an error result is
            // returned before any database query.
            if (applicationsExportView.DataSourceViews.Count == 0)
            {
                return OperationResult.Error<ZaldeTec.ViewModels.Application.AdminPageViewModels.ApplicationImportPreviewResponseModel>(new Exception(_localizer["ErrorDataSourceExport"].ToString()));
            }

            // Datasets are kept only if they belong to one of this application's data sources and
            // are not temporary, hidden or at or above FakeEntityId.LowerBoundary.
            var dataSourceViews = applicationsExportView.DataSourceViews.Where(e => e.ApplicationId == applicationExportView.Id).ToArray();

            var datasetViews = applicationsExportView.DataSetViews.Where(e =>
                dataSourceViews.Any(t => t.Id == e.DataSourceExportExportId)
                && !(e.IsTemp || e.IsHidden || e.Id >= FakeEntityId.LowerBoundary)).ToList();


            // Stored datasets are matched by exact name; ToDictionaryAsync throws if two stored
            // datasets share a name, and this method has no catch.
            var datasetsDbSet = await _db.DataSets
                .Where(e => datasetViews.Select(e => e.Name).ToArray().Contains(e.Name))
                .ToDictionaryAsync(key => key.Name, item => item, cToken);

            List<ImportPreviewDataSetDto> datasetList = new List<ImportPreviewDataSetDto>();

            foreach (var datasetView in datasetViews)
            {
                // Keywords are split on commas, trimmed and emptied entries dropped, so "a, b,,c"
                // becomes ["a","b","c"]. When TryGetValue misses, dataset is null, so both the
                // existing id and the full path stay null.
                datasetList.Add(new ImportPreviewDataSetDto
                {
                    Id = datasetView.Id,
                    Name = datasetView.Name,
                    Keywords = datasetView.Keywords.Split(',').Select(e => e.Trim()).Where(e => !string.IsNullOrEmpty(e)).ToArray(),
                    ExistentDatasetId = datasetsDbSet.TryGetValue(datasetView.Name, out var dataset) ? dataset.Id : null,
                    ExistentDatasetFullPath = dataset is null ? null : ComputeDatasetFullPath(dataset)
                });
            }

            return OperationResult.Success(new ZaldeTec.ViewModels.Application.AdminPageViewModels.ApplicationImportPreviewResponseModel
            {
                FileName = fileName,
                ApplicationName = applicationExportView.Name,
                Icon = applicationExportView.Icon,
                Description = applicationExportView.Description,
                Datasets = datasetList.ToArray()
            });

            // Builds a backslash-separated path from the directory path and the dataset name; a
            // directory string "\A\B" with dataset "C" gives "A\B\C" after the leading backslash
            // is trimmed.
            string ComputeDatasetFullPath(DataSet dataSet)
            {
                DirectoryPath directoryPath = dataSet.Directory.FullPath;

                return directoryPath.ToString().TrimStart('\\') + "\\" + dataSet.Name;
            }
        }

        public async Task<IOperationResult<Dictionary<string, DataSet>>> FetchDatasetsByNamesAsync(string[] names, CancellationToken cToken = default)
        {
            // An empty array returns an empty dictionary without a query; any null, empty or
            // whitespace name returns an error; otherwise matching datasets are keyed by name, and
            // duplicate stored names make ToDictionary throw.
            return names.Length == 0
                ? OperationResult.Success(new Dictionary<string, DataSet>())
                : names.Any(string.IsNullOrWhiteSpace)
                ? OperationResult.Error<Dictionary<string, DataSet>>(new Exception("Имя набора данных не может быть пустым."))
                : OperationResult.Success((await _db.DataSets
                .Where(ds => names.Contains(ds.Name))
                .ToListAsync(cToken)).ToDictionary(ds => ds.Name, ds => ds));
        }

        public async Task<IOperationResult> ImportApplicationsAsync(List<AppImportInfo> applications,
            ApplicationsExportViewModel applicationsExportView,
            bool needDataSourceExport,
            string ownerId,
            bool exportSecurityRules,
            string filePath,
            CancellationToken cToken = default)
        {
            // Target directories are deduplicated before the existence check so that several
            // applications sharing one directory count once.
            var directoryIds = applications.Select(s => s.DirectoryId).Distinct().ToList();

            var checkExistenceDirectoryIds = await _db.Directories.Where(w => directoryIds.Contains(w.Id)).Select(s => s.Id).ToListAsync(cToken);

            // Fewer found ids than requested means some are missing; requesting {3, 5} when only 3
            // exists puts "5" into the localized message.
            if (checkExistenceDirectoryIds.Count != directoryIds.Count)
            {
                var notFoundIds = directoryIds.Where(x => !checkExistenceDirectoryIds.Contains(x)).ToArray();
                var idsString = string.Join(", ",
                    Array.ConvertAll(notFoundIds, x => x.ToString())
                );
                var ex = new DirectoryDoesNotExistException(_localizer["DirectoryDoesNotExist", idsString].ToString());
                return OperationResult.Error(ex);
            }

            // Data source export is refused when it is requested but the export contains no data
            // source views.
            if (applicationsExportView.DataSourceViews.Count == 0 & needDataSourceExport == true)
            {
                var ex = new DirectoryDoesNotExistException(_localizer["ErrorDataSourceExport"].ToString());
                return OperationResult.Error(ex);
            }

            // Unlike the single-application path, no existing-dataset mappings are added here, so
            // the collections hold only what CreateImportDataCollectionsAsync loads.
            ImportDataCollections importDataCollections = await ImportDataCollections.CreateImportDataCollectionsAsync(_db, cToken);

            // The export model is narrowed to the requested application ids before the shared
            // import runs on it.
            applicationsExportView.FilterByApplicationIds(applications.Select(s => s.Id));

            return await ImportApplicationsAsync(applications, applicationsExportView, ownerId, importDataCollections, needDataSourceExport, filePath, cToken);
        }
    }
}
