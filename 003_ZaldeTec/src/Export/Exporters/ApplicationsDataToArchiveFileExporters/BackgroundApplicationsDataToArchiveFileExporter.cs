/*
 * Runs the application data export as a Hangfire job instead of inline. The ExportAsync override
 * checks that each requested application loads, records their ids and names as background process
 * parameters, and schedules a job that calls Export. It then registers that job with the
 * background processes service and returns success without any paths. When the job runs, Export
 * calls the base class export synchronously, turns every non-success result into a thrown
 * exception, and logs before rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.ApplicationServices;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.Files;

namespace ZaldeTec.Export.Exporters.ApplicationsDataToArchiveFileExporters;

/// <summary>
/// Exporter an application data as an archive file
/// </summary>
public class BackgroundApplicationsDataToArchiveFileExporter : ApplicationsDataToArchiveFileExporter
{
    /// <summary>
    /// Helper of background process
    /// </summary>
    private readonly IBackgroundProcessesService _backgroundProcessesService;

    /// <summary>
    /// Responsible for launching hangfire background jobs
    /// </summary>
    private readonly IBackgroundJobClient _backgroundJobClient;

    /// <summary>
    /// Responsible for retrieving information about applications
    /// </summary>
    private readonly IApplicationRepository _applicationsRepository;

    /// <summary>
    /// Logger
    /// </summary>
    private readonly ILogger<BackgroundApplicationsDataToArchiveFileExporter> _logger;

    /// <summary>
    /// Localizer
    /// </summary>
    private readonly IStringLocalizer<SharedResource> _localizer;

    public BackgroundApplicationsDataToArchiveFileExporter(IBackgroundProcessesService backgroundProcessesService, IBackgroundJobClient backgroundJobClient, IApplicationRepository applicationsRepository, IFilesArchiver fileArchiver, ApplicationManagerService applicationManagerService, ILogger<BackgroundApplicationsDataToArchiveFileExporter> logger, IStringLocalizer<SharedResource> localizer) : base(fileArchiver, applicationManagerService, applicationsRepository)
    {
        _backgroundProcessesService = backgroundProcessesService;
        _backgroundJobClient = backgroundJobClient;
        _applicationsRepository = applicationsRepository;
        _logger = logger;
        _localizer = localizer;
    }

    public override async Task<IOperationResult<IEnumerable<string>>> ExportAsync(ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto = null, CancellationToken cToken = default)
    {
        var applicationsParameters = new List<ExportDataApplicationBackgroundProcessParametersDto>();
        // The loop returns on the first application that fails to load, before any job is
        // scheduled; the loaded names only feed the process parameters.
        foreach (var applicationId in dto.ApplicationIds)
        {
            var appResult = await _applicationsRepository.GetByIdAsync(applicationId, cToken);
            if (appResult.Status != StatusOperation.Success)
            {
                return appResult.Exception == null ? new OperationResult<IEnumerable<string>>(appResult.Status, result: default) : new OperationResult<IEnumerable<string>>(appResult.Status, appResult.Exception);
            }

            applicationsParameters.Add(new ExportDataApplicationBackgroundProcessParametersDto(applicationId, appResult.Result.Name));
        }

        var parameter = new ExportDataApplicationsBackgroundProcessParametersDto(applicationsParameters);

        // The job is scheduled with a 365-day delay rather than enqueued. The returned job id
        // links the job to the background process record created next.
        var jobId = _backgroundJobClient.Schedule(
            () => Export(dto, environmentDto, cToken),
            TimeSpan.FromDays(365));
        var result = await _backgroundProcessesService.CreateAsync(
            jobId,
            Database.Models.Enums.BackgroundProcess.BackgroundProcessType.ExportApplicationData,
            parameter,
            cToken);
        // On success the caller gets a result with no paths, because archive paths exist only once
        // the job runs. On failure the scheduled job is left in place, and the status and any
        // exception are passed back.
        return result.Status == StatusOperation.Success ? (OperationResult<IEnumerable<string>>)OperationResult.Success() : (result.Exception == null ? new OperationResult<IEnumerable<string>>(result.Status, result: default) : new OperationResult<IEnumerable<string>>(result.Status, result.Exception));
    }

    /// <summary>
    /// This is the Hangfire entry point. Attempts = 0 turns off automatic retries, so a failed
    /// export is not rerun.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public IEnumerable<string> Export(ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto environmentDto, CancellationToken cToken)
    {
        try
        {
            // The call names base.ExportAsync explicitly, because the virtual call would reach the
            // override above and schedule another job instead of exporting.
            var operationResult = base.ExportAsync(dto, environmentDto, cToken).GetSynchronousResult();
            switch (operationResult.Status)
            {
                case StatusOperation.Success:
                    return operationResult.Result;
                case StatusOperation.Exception:
                    throw operationResult.Exception;
                // An Aborted result carrying an OperationCanceledException is rethrown as a
                // cancellation. Any other Aborted result breaks out and is reported below.
                case StatusOperation.Aborted:
                    if (operationResult.Exception is OperationCanceledException)
                    {
                        throw operationResult.Exception;
                    }

                    break;
            }

            // Every status not handled above ends here, for example Aborted without a cancellation
            // exception. It becomes a NotSuccessfulOperationException with the status in its
            // localized message, and any original exception is kept as the inner exception.
            if (operationResult.Exception != null)
            {
                throw new NotSuccessfulOperationException(_localizer["BackgroundProcess.NotSuccessfulOperation", operationResult.Status], operationResult.Exception);
            }

            throw new NotSuccessfulOperationException(_localizer["BackgroundProcess.NotSuccessfulOperation", operationResult.Status]);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("{LogInfo}", "The background processing server sent a cancel signal. Information about the background work: Applications data export.");
            throw;
        }
        catch (NotSuccessfulOperationException ex)
        {
            _logger.LogInformation(ex, "Failed to complete process in background mode.");
            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to complete process in background mode.");
            throw;
        }
    }
}
