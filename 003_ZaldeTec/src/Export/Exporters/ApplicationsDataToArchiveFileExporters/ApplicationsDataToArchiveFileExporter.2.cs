/*
 * Exports each requested application's data into its own archive file and returns the archive
 * paths. ExportAsync gets the export payloads from ApplicationManagerService, loads the matching
 * Application models from the repository by the Id of each payload's first application view, and
 * pairs each payload with its model. PrepareArchiveOptionsDto turns each payload into archive
 * options, and IFilesArchiver saves them one at a time. The first failed step stops the run, and
 * NotSuccessOperationAsync carries its status and exception into the returned result.
 */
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
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters
{
    public class ApplicationsDataToArchiveFileExporter : IApplicationsDataToArchiveFileExporter
    {
        #region fields
        private readonly ApplicationManagerService _applicationManagerService;
        private readonly IFilesArchiver _fileArchiver;
        private readonly IApplicationRepository _appRepo;
        #endregion

        #region constructors
        public ApplicationsDataToArchiveFileExporter(IFilesArchiver fileArchiver,
            ApplicationManagerService applicationManagerService, IApplicationRepository appRepo)
        {
            _fileArchiver = fileArchiver;
            _applicationManagerService = applicationManagerService;
            _appRepo = appRepo;
        }
        #endregion

        #region publicMethods
        /// <summary>
        /// Every payload must have at least one application view, and its first view's Id must
        /// match the ExternalId of an application the repository returns. Otherwise the list
        /// indexing or the dictionary lookup throws.
        /// </summary>
        public virtual async Task<IOperationResult<IEnumerable<string>>> ExportAsync(ApplicationsDataExportOptionsDto dto,
            ExportEnvironmentDto environmentDto = null, CancellationToken cToken = default)
        {
            try
            {
                var operationResult = await _applicationManagerService.GetApplicationsExportDataAsync(dto, environmentDto, cToken);
                if (operationResult.Status != StatusOperation.Success)
                {
                    // The failed status is passed on with a null result, so no archive is
                    // attempted.
                    return NotSuccessOperationAsync(operationResult);
                }

                var appExternalIds = operationResult.Result.Select(d => d.ExportModel.ApplicationViews[0].Id).ToList();
                var applications = await _appRepo.GetAppsAsync(appExternalIds, true, cToken);

                // ToDictionary throws if two loaded applications share an ExternalId.
                var exportedAppDict = applications.ToDictionary(a => a.ExternalId, a => a);
                var resultFilePaths = new List<string>();
                // Archives are saved one after another. A failure on the third payload returns
                // that failure, and the paths of the two archives already saved are not returned.
                foreach (var app in operationResult.Result)
                {
                    var archive = PrepareArchiveOptionsDto(app,
                        exportedAppDict[app.ExportModel.ApplicationViews[0].Id]);

                    var archiveOperationResult = await _fileArchiver.SaveArchiveAsync(archive);
                    if (archiveOperationResult.Status != StatusOperation.Success)
                    {
                        return NotSuccessOperationAsync(archiveOperationResult);
                    }
                    resultFilePaths.Add(archiveOperationResult.Result);
                }

                return OperationResult.Success(resultFilePaths);
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region privateMethods
        /// <summary>
        /// Builds a single text entry named "ExportData" with file type "/txt", tagged with the
        /// application's internal Id and Name, and passes the payload's FilePaths on to the
        /// archiver. The entry holds the export model as UTF-8 JSON, Base64-encoded, and then
        /// stored as the UTF-8 bytes of that Base64 text. Readers must therefore Base64-decode the
        /// entry before parsing the JSON.
        /// </summary>
        private ArchiveSavingOptionsDto PrepareArchiveOptionsDto(ExportedApplicationDataDto data,
            Models.Application application)
        {
            var json = Convert.ToBase64String(JsonSerializer
                .SerializeToUtf8Bytes(data.ExportModel));
            var bytes = Encoding.UTF8.GetBytes(json);
            return new ArchiveSavingOptionsDto(
                new ExportContent(new ExportEntity(application.Id,
                application.Name), new FileContent(bytes, FileType: "/txt")), FileName: "ExportData",
                data.FilePaths);
        }

        /// <summary>
        /// Converts a failed result of any type into the exporter's result type. It keeps the
        /// status, attaches the exception only when there is one, and leaves the result null.
        /// </summary>
        private IOperationResult<IEnumerable<string>> NotSuccessOperationAsync<T>(IOperationResult<T> operationResult)
        {
            return operationResult.Exception is null ?
                new OperationResult<IEnumerable<string>>(operationResult.Status, null) :
                new OperationResult<IEnumerable<string>>(operationResult.Status, operationResult.Exception, null);
        }
        #endregion
    }
}
