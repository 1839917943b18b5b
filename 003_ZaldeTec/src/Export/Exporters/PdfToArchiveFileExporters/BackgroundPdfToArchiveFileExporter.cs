/*
 * Queues PDF-to-archive exports of an application, dashboard or dashboard item as Hangfire
 * background jobs instead of running them inline. ExportResourceAsync loads the resource to build
 * process parameters, schedules ExportResource with a 365-day delay, and records a background
 * process linked to the returned job id. When Hangfire runs ExportResource, it may swap in a token
 * cached for that job id, runs the base export synchronously, and turns any non-success result
 * into an exception so the job ends as failed.
 */
using System.Linq.Expressions;
using Hangfire;
using Hangfire.Server;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Resources;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.Files;
using ResourceType = ZaldeTec.Database.Models.Enums.ResourceType;

namespace ZaldeTec.Export.Exporters.PdfToArchiveFileExporters;

/// <summary>
/// Passes ProcessType.Background to the base exporter, which performs the actual PDF and archive
/// work when ExportResource calls base.ExportResourceAsync.
/// </summary>
public class BackgroundPdfToArchiveFileExporter : PdfToArchiveFileExporter
{
    private readonly IBackgroundProcessesService _backgroundProcessesService;
    private readonly IBackgroundJobClient _backgroundJobClient;
    private readonly IApplicationRepository _applicationsRepository;
    private readonly IDashboardRepository _dashboardsRepository;
    private readonly IDashboardItemRepository _dashboardItemsRepository;
    private readonly IPersistentDataService _persistentDataService;
    private readonly ICacheService _cache;
    private readonly ILogger<BackgroundPdfToArchiveFileExporter> _logger;
    private readonly IStringLocalizer<SharedResource> _sharedLocalizer;

    public BackgroundPdfToArchiveFileExporter(IBackgroundJobClient backgroundJobClient,
        IBackgroundProcessesService backgroundProcessesService,
        IFilesArchiver fileArchiver,
        IExportPdfService exportPdfService,
        IPdfService pdfService,
        IAuditService auditService,
        IApplicationRepository applicationsRepository,
        IDashboardRepository dashboardsRepository,
        IDashboardItemRepository dashboardItemsRepository,
        IPersistentDataService persistentDataService,
        ICacheProvider cacheProvider,
        ILogger<BackgroundPdfToArchiveFileExporter> logger,
        IStringLocalizer<SharedResource> sharedLocalizer) : base(
        fileArchiver,
        exportPdfService,
        pdfService,
        auditService,
        applicationsRepository,
        ProcessType.Background)
    {
        _backgroundJobClient = backgroundJobClient;
        _backgroundProcessesService = backgroundProcessesService;
        _applicationsRepository = applicationsRepository;
        _dashboardsRepository = dashboardsRepository;
        _dashboardItemsRepository = dashboardItemsRepository;
        _persistentDataService = persistentDataService;
        // A named cache; OverwriteUserTokenInResponseContext reads replacement tokens for
        // restarted jobs from it.
        _cache = cacheProvider.GetCache("BackgroundProcesses");
        _logger = logger;
        _sharedLocalizer = sharedLocalizer;
    }

    public override async Task<IOperationResult<string>> ExportResourceAsync(
        PdfToArchiveFileExportDto dto,
        CancellationToken cToken = default)
    {
        var (result, parameters, backgroundProcessType) =
            await GetBackgroundProcessParametersDtoAsync(dto.ResourceId, dto.ResourceType, cToken);

        // When the lookup fails, nothing is scheduled and the status, plus any exception, is
        // returned with an empty string.
        if (result is null || result.Status != StatusOperation.Success)
        {
            if (result?.Exception is null)
            {
                return new OperationResult<string>(result!.Status, string.Empty);
            }

            return new OperationResult<string>(result.Status, result.Exception, string.Empty);
        }

        // Hangfire stores the call with dto and cToken as job arguments; at execution it supplies
        // its own CancellationToken and PerformContext, so the null here is only a placeholder.
        Expression<Action> method = () => ExportResource(dto, cToken, null!);

        // The job id returned by Schedule is what ties the stored background process record to
        // this job.
        var methodId = _backgroundJobClient.Schedule(method, new TimeSpan(365, 0, 0, 0));

        var newBackgroundProcess = await _backgroundProcessesService.CreateAsync(
            methodId,
            backgroundProcessType,
            parameters,
            cToken);

        if (newBackgroundProcess.Status == StatusOperation.Success)
        {
            // Success here means the job is queued, not that the export ran, so the result string
            // is empty.
            return OperationResult.Success<string>(string.Empty);
        }

        if (newBackgroundProcess.Exception is null)
        {
            return new OperationResult<string>(newBackgroundProcess.Status, string.Empty);
        }

        return new OperationResult<string>(newBackgroundProcess.Status, newBackgroundProcess.Exception, string.Empty);
    }

    /// <summary>
    /// For each supported resource type this sets the process type, fetches the entity and builds
    /// parameters only if the fetch succeeds. An unsupported type gives an error result, null
    /// parameters and the default process type.
    /// </summary>
    private async Task<(IOperationResult<IEntity<int>>? Result,
        IBackgroundProcessParametersDto?,
        BackgroundProcessType)> GetBackgroundProcessParametersDtoAsync(int resourceId,
        ResourceType resourceType,
        CancellationToken cToken = default)
    {
        IOperationResult<IEntity<int>>? result = null;
        IBackgroundProcessParametersDto? backgroundParameters = null;
        BackgroundProcessType backgroundProcessType = default;

        switch (resourceType)
        {
            case ResourceType.Application:

                backgroundProcessType = BackgroundProcessType.ExportApplicationPdf;

                var applicationOperation =
                    await _applicationsRepository.GetByIdAsync(resourceId,
                        cToken);

                if (applicationOperation.Status == StatusOperation.Success)
                {
                    backgroundParameters = new ExportPdfApplicationBackgroundProcessParametersDto(
                        applicationOperation.Result!.Id,
                        applicationOperation.Result!.Name);
                }

                result = applicationOperation;

                break;
            case ResourceType.Dashboard:

                backgroundProcessType = BackgroundProcessType.ExportDashboardPdf;

                var dashboardOperation =
                    await _dashboardsRepository.GetByIdAsync(resourceId, cToken);

                if (dashboardOperation.Status == StatusOperation.Success)
                {
                    // Uses resourceId rather than the loaded entity's Id; both refer to the same
                    // dashboard after a successful fetch.
                    backgroundParameters = new ExportPdfDashboardBackgroundProcessParametersDto(resourceId,
                        dashboardOperation.Result!.Name!);
                }

                result = dashboardOperation;
                break;

            case ResourceType.DashboardItem:

                backgroundProcessType = BackgroundProcessType.ExportGraphPdf;

                var dashboardItemOperation = await _dashboardItemsRepository.GetByIdAsync(
                        resourceId,
                        cToken);

                if (dashboardItemOperation.Status == StatusOperation.Success)
                {
                    var item = dashboardItemOperation.Result!;

                    // An item without a Title falls back to the localized string under
                    // "GraphType.{GraphType}", so untitled items still get a readable name.
                    var itemName = item.Title ??
                                   _sharedLocalizer[$"GraphType.{item.GraphType}"];

                    backgroundParameters = new ExportPdfDashboardItemBackgroundProcessParametersDto(resourceId,
                        itemName!);
                }

                result = dashboardItemOperation;
                break;
            default:
                result = OperationResult.Error<IEntity<int>>(
                    new UnsupportedResourceTypeForPdfExport(resourceType));

                break;
        }

        return (result, backgroundParameters, backgroundProcessType);
    }

    /// <summary>
    /// Zero attempts means Hangfire does not retry a failed export; the job stays failed after the
    /// first exception.
    /// </summary>
    [AutomaticRetry(Attempts = default)]
    public string ExportResource(PdfToArchiveFileExportDto dto, CancellationToken cToken,
        PerformContext performContext)
    {
        try
        {
            // Done before the export so a job restarted with a fresh user token uses that token
            // instead of the one captured when it was queued.
            var responseContext = OverwriteUserTokenInResponseContext(dto.Context, performContext, cToken);

            // The dto is rebuilt because only its context changes; resource id, type and export
            // options are carried over unchanged.
            dto = new PdfToArchiveFileExportDto(dto.ResourceId, dto.ResourceType, responseContext, dto.ExportOptions);

            // Hangfire invokes this synchronous method, so the base async export is awaited by
            // blocking, and its string result becomes the job's return value.
            var result = base.ExportResourceAsync(dto, cToken).GetSynchronousResult();

            switch (result.Status)
            {
                case StatusOperation.Success:
                    return result.Result!;
                case StatusOperation.Exception:
                    throw result.Exception!;
                // An Aborted status carrying a cancellation is rethrown as is, so it is logged
                // as a cancellation. Any other Aborted result falls through to
                // NotSuccessfulOperationException.
                case StatusOperation.Aborted:
                    if (result.Exception is OperationCanceledException)
                    {
                        throw result.Exception;
                    }

                    break;
            }

            // Statuses other than Success, Exception or a cancelled Abort end here and become a
            // NotSuccessfulOperationException, keeping the inner exception when one exists.
            if (result.Exception is not null)
            {
                throw new NotSuccessfulOperationException(
                    _sharedLocalizer["BackgroundProcess.NotSuccessfulOperation", result.Status],
                    result.Exception);
            }

            throw new NotSuccessfulOperationException(
                _sharedLocalizer["BackgroundProcess.NotSuccessfulOperation", result.Status]);
        }
        catch (OperationCanceledException)
        {
            // A cancellation from the server is logged as information and rethrown, so Hangfire
            // still sees the job as cancelled.
            _logger.LogInformation("{LogInfo}",
                $"The background processing server sent a cancel signal. Information about the background work: {

                    $"{dto.ResourceType} PDF export."}");

            throw;
        }
        catch (NotSuccessfulOperationException e)
        {
            // Failures reported by the export itself are logged at information level, while
            // unexpected exceptions below are logged as errors; every branch rethrows.
            _logger.LogInformation(e, "Failed to complete process in background mode.");

            throw;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to complete process in background mode.");

            throw;
        }
    }

    private ResponseContextDto OverwriteUserTokenInResponseContext(ResponseContextDto context,
        PerformContext performContext, CancellationToken cToken)
    {
        // PerformContext is null when the method is called outside Hangfire, for example with the
        // placeholder from scheduling, and then the context is returned unchanged.
        if (performContext is not null && performContext.BackgroundJob is not null &&
            performContext.BackgroundJob.Id is not null)
        {
            // The key is built from the Hangfire job id, so only a token stored for this exact job
            // is picked up.
            var key = $"NewTokenForRestartedBackgroundProcess_{performContext.BackgroundJob.Id}";

            var result = _cache.TryGetAsync<string>(key, cToken).GetSynchronousResult();

            // On a cache hit, scheme and host are kept and only the token is replaced; on a miss
            // the original context is used.
            context = result.HasValue ? new ResponseContextDto(context.Scheme, context.Host, result.Value!) : context;
        }

        return context;
    }
}
