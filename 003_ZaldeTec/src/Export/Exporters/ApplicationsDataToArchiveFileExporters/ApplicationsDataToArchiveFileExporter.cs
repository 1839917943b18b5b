/*
 * Turns prepared application export data into one archive per application and returns the saved
 * archive paths. ExportAsync gets the export data from the application manager service and loads
 * the matching applications in one repository call. It then builds archive options for each item
 * and saves them in order through the files archiver. A non-success status from the service or the
 * archiver becomes a path-list result with the same status, and cancellation becomes an Aborted
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Export.Exporters.Interfaces;
using ZaldeTec.ExportPDF.Contents;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces.Files;

namespace ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters
{
    public class ApplicationsDataToArchiveFileExporter : IApplicationsDataToArchiveFileExporter
    {
        private readonly ApplicationManagerService _applicationManagerService;
        private readonly IFilesArchiver _fileArchiver;
        private readonly IApplicationRepository _appRepo;

        public ApplicationsDataToArchiveFileExporter(IFilesArchiver fileArchiver, ApplicationManagerService applicationManagerService, IApplicationRepository appRepo)
        {
            _fileArchiver = fileArchiver;
            _applicationManagerService = applicationManagerService;
            _appRepo = appRepo;
        }

        public virtual async Task<IOperationResult<IEnumerable<string>>> ExportAsync(ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto = null, CancellationToken cToken = default)
        {
            try
            {
                var dataList = await _applicationManagerService.GetApplicationsExportDataAsync(dto, environmentDto, cToken);
                if (dataList.Status != StatusOperation.Success)
                {
                    return NotSuccessOperationAsync(dataList);
                }

                // Each item is matched to its application through the Id of its first application
                // view, so every item needs at least one view.
                var ids = dataList.Result.Select(d => d.ExportModel.ApplicationViews[0].Id).ToList();
                // The dictionary is keyed by ExternalId, so view ids must equal external ids.
                // ToDictionary throws on two entities with one ExternalId, and the lookup below
                // throws when an id has no entity; neither exception is caught here.
                var apps = (await _appRepo.GetAppsAsync(ids, true, cToken)).ToDictionary(a => a.ExternalId, a => a);

                var filePaths = new List<string>();

                foreach (var data in dataList.Result)
                {
                    var options = PrepareArchiveOptionsDto(data, apps[data.ExportModel.ApplicationViews[0].Id]);
                    var resultSavedZip = await _fileArchiver.SaveArchiveAsync(options, cToken);
                    // The loop stops at the first failed archive, and paths of archives saved in
                    // earlier iterations are not returned.
                    if (resultSavedZip.Status != StatusOperation.Success)
                    {
                        return NotSuccessOperationAsync(resultSavedZip);
                    }

                    filePaths.Add(resultSavedZip.Result);
                }

                return OperationResult.Success(filePaths);
            }
            catch (OperationCanceledException ex)
            {
                return new OperationResult<IEnumerable<string>>(StatusOperation.Aborted, ex);
            }
        }

        private ArchiveSavingOptionsDto PrepareArchiveOptionsDto(ExportedApplicationDataDto data, Database.Entities.Application application)
        {
            // The model goes to UTF-8 JSON, then to Base64, and the Base64 text is stored as UTF-8
            // bytes, so the file holds Base64 rather than readable JSON.
            var json = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(data.ExportModel));
            var bytes = Encoding.UTF8.GetBytes(json);
            return new ArchiveSavingOptionsDto(new ExportContent(new ExportEntity(application.Id, application.Name), new FileContent(bytes, "/txt")), "ExportData", data.FilePaths);
        }

        private IOperationResult<IEnumerable<string>> NotSuccessOperationAsync<T>(IOperationResult<T> operationResult)
        {
            return operationResult.Exception == null ? new OperationResult<IEnumerable<string>>(operationResult.Status, result: default) : new OperationResult<IEnumerable<string>>(operationResult.Status, operationResult.Exception);
        }
    }
}
