/*
 * Runs PDF-to-archive exports as Hangfire background jobs and records each job as a background
 * process. ExportResourceAsync first resolves the dashboard, dashboard item or application to
 * build the process parameters and pick the process type, and schedules nothing if that lookup
 * fails. It then schedules ExportResource and registers the returned job id with the background
 * processes service. When Hangfire runs ExportResource, the user token in the context may be
 * replaced with one read from the "BackgroundProcesses" cache under a key built from the job id.
 * The base export then runs synchronously, and any result other than success becomes a thrown
 * exception.
 */
using System.Linq.Expressions;
using Hangfire;
using Hangfire.Server;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Exceptions.Concrete.InvalidArgumentsException;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.Files;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Export.Exporters.PdfToArchiveFileExporters;

public class BackgroundPdfToArchiveFileExporter : PdfToArchiveFileExporter
{
    private readonly IBackgroundProcessesService _backgroundProcessesService;

    private readonly IBackgroundJobClient _backgroundJobClient;

    private readonly IApplicationRepository _applicationsRepository;

    private readonly IDashboardRepository _dashboardsRepository;

    private readonly IDashboardItemRepository _dashboardItemsRepository;

    private readonly IPersistentDataService _persistentDataService;

    private readonly IFusionCache _cache;

    private readonly ILogger<BackgroundPdfToArchiveFileExporter> _logger;

    private readonly IStringLocalizer<ZaldeTec.Database.Entities.BackgroundProcesses.BackgroundProcess> _localizer;
    private readonly IStringLocalizer<GraphType> _graphTypeLocalizer;

    public BackgroundPdfToArchiveFileExporter(
        IBackgroundJobClient backgroundJobClient,
        IBackgroundProcessesService backgroundProcessesService,
        IFilesArchiver fileArchiver,
        ZaldeTec.Core.Interfaces.Services.Exports.IExportPdfService exportPdfService,
        IAuditService auditService,
        IApplicationRepository applicationsRepository,
        IDashboardRepository dashboardsRepository,
        IDashboardItemRepository dashboardItemsRepository,
        IPersistentDataService persistentDataService,
        IFusionCacheProvider fusionCacheProvider,
        ILogger<BackgroundPdfToArchiveFileExporter> logger,
        IStringLocalizer<ZaldeTec.Database.Entities.BackgroundProcesses.BackgroundProcess> localizer,
        IStringLocalizer<GraphType> graphTypeLocalizer) : base(
        fileArchiver,
        exportPdfService,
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
        // The named cache is the one OverwriteUserTokenInResponseContext reads replacement tokens
        // from.
        _cache = fusionCacheProvider.GetCache("BackgroundProcesses");
        _logger = logger;
        _localizer = localizer;
        _graphTypeLocalizer = graphTypeLocalizer;
    }

    public override async Task<IOperationResult<string>> ExportResourceAsync(PdfToArchiveFileExportDto dto,
        CancellationToken cToken = default)
    {
        // Resolving the resource also fixes the process type stored with the job, so this step
        // must come before scheduling.
        var (parametersOperationResult, backgroundProcessParametersDto, processType)
            = await GetBackgroundProcessParametersDtoAsync(dto.ResourceId, dto.ResourceType, cToken);

        // Any status other than Success, including the unsupported-type error from the default
        // branch, returns early with an empty string and the same status, carrying the exception
        // only when one was set.
        if (parametersOperationResult is not { Status: StatusOperation.Success })
        {
            return parametersOperationResult!.Exception is null
                ? new OperationResult<string>(parametersOperationResult.Status, string.Empty)
                : new OperationResult<string>(parametersOperationResult.Status, parametersOperationResult.Exception,
                    string.Empty);
        }

        // The job is scheduled a year ahead rather than enqueued, so it does not start at once.
        // The expression captures dto and cToken as job arguments. The null PerformContext is a
        // placeholder that Hangfire replaces with its own context when the job runs.
        var jobId = _backgroundJobClient.Schedule(
            () => ExportResource(dto, cToken, null!),
            TimeSpan.FromDays(365));

        // The Hangfire job id is what ties the stored process record to the scheduled job.
        var createOperationResult = await _backgroundProcessesService.CreateAsync(jobId, processType,
            backgroundProcessParametersDto, cToken);

        // On success the string is empty rather than an archive result, because the export itself
        // only happens later inside the job.
        return createOperationResult.Status == StatusOperation.Success
            ? OperationResult.Success(string.Empty)
            : createOperationResult.Exception is null
                ? new OperationResult<string>(createOperationResult.Status, string.Empty)
                : new OperationResult<string>(createOperationResult.Status, createOperationResult.Exception,
                    string.Empty);
    }

    /// <summary>
    /// Returns the repository result, the parameters DTO (null whenever the lookup did not succeed)
    /// and the process type (left at its default value for unsupported resource types).
    /// </summary>
    private async Task<(
            IOperationResult<IEntity<int>>? ActionResult,
            IBackgroundProcessParametersDto? ParametersDto,
            BackgroundProcessType ProcessType
            )
        > GetBackgroundProcessParametersDtoAsync(int resourceId, ResourceType resourceType,
            CancellationToken cToken = default)
    {
        IOperationResult<IEntity<int>>? actionResult = null;
        IBackgroundProcessParametersDto? backgroundProcessParametersDto = default;
        var backgroundProcessType = default(BackgroundProcessType);

        switch (resourceType)
        {
            case ResourceType.Dashboard:
            {
                backgroundProcessType = BackgroundProcessType.ExportDashboardPdf;

                var dashboardOperationResult = await _dashboardsRepository.GetByIdAsync(resourceId, cToken);

                // Parameters are built only from a successful lookup; on failure the DTO stays
                // null and the caller stops on the returned status.
                backgroundProcessParametersDto = dashboardOperationResult.Status == StatusOperation.Success
                    ? new ExportPdfDashboardBackgroundProcessParametersDto(resourceId,
                        dashboardOperationResult.Result.Name)
                    : default;

                actionResult = dashboardOperationResult;
            }
                break;
            case ResourceType.DashboardItem:
            {
                backgroundProcessType = BackgroundProcessType.ExportGraphPdf;

                var dashboardItemOperationResult = await _dashboardItemsRepository.GetByIdAsync(resourceId, cToken);

                // A null Title falls back to the localized graph type name, so an untitled item of
                // graph type X is labelled with _graphTypeLocalizer["X"].
                backgroundProcessParametersDto = dashboardItemOperationResult.Status == StatusOperation.Success
                    ? new ExportPdfDashboardItemBackgroundProcessParametersDto(resourceId,
                        dashboardItemOperationResult.Result.Title ??
                        _graphTypeLocalizer[dashboardItemOperationResult.Result.GraphType.ToString()])
                    : default;

                actionResult = dashboardItemOperationResult;
            }
                break;
            case ResourceType.Application:
            {
                backgroundProcessType = BackgroundProcessType.ExportApplicationPdf;

                var applicationOperationResult = await _applicationsRepository.GetByIdAsync(resourceId, cToken);

                // The application's Id comes from the loaded entity, while the other branches pass
                // resourceId directly.
                backgroundProcessParametersDto = applicationOperationResult.Status == StatusOperation.Success
                    ? new ExportPdfApplicationBackgroundProcessParametersDto(applicationOperationResult.Result.Id,
                        applicationOperationResult.Result.Name)
                    : default;

                actionResult = applicationOperationResult;
            }
                break;
            default:
                // No repository call is made here, so the DTO stays null and the process type
                // keeps its default value.
                actionResult =
                    OperationResult.Error<IEntity<int>>(new UnsupportedResourceTypeForPdfExport(resourceType));
                break;
        }

        return (actionResult, backgroundProcessParametersDto, backgroundProcessType);
    }

    /// <summary>
    /// With zero attempts Hangfire does not retry, so a thrown exception leaves the job failed
    /// after a single run.
    /// </summary>
    [AutomaticRetry(Attempts = 0)]
    public string ExportResource(PdfToArchiveFileExportDto dto, CancellationToken cToken,
        PerformContext performContext)
    {
        try
        {
            // The token swap has to happen before the DTO is rebuilt, so that the export runs with
            // the replacement token.
            var context = OverwriteUserTokenInResponseContext(dto.Context, performContext, cToken);

            // The DTO is rebuilt only to carry the new context; the resource id, resource type and
            // export options are copied unchanged.
            dto = new PdfToArchiveFileExportDto(
                dto.ResourceId,
                dto.ResourceType,
                context,
                dto.ExportOptions);

            // This calls base explicitly, because calling this class's override would schedule yet
            // another job instead of exporting. The call blocks until the asynchronous export
            // finishes.
            var result = base.ExportResourceAsync(dto, cToken).GetSynchronousResult();

            // Success returns the base result. Error rethrows the stored exception. Any other
            // status throws NotSuccessfulOperationException with a localized message that includes
            // the status, wrapping the inner exception when there is one.
            return result.Status switch
            {
                StatusOperation.Success => result.Result,
                StatusOperation.Error => throw result.Exception!,
                _ => result.Exception is null
                    ? throw new NotSuccessfulOperationException(_localizer["NotSuccessfulOperation", result.Status])
                    : throw new NotSuccessfulOperationException(_localizer["NotSuccessfulOperation", result.Status],
                        result.Exception)
            };
        }
        catch (NotSuccessfulOperationException ex)
        {
            // Operations that ended without success are logged at Information level, while other
            // exceptions go to Error. Both are rethrown so Hangfire records the failure.
            _logger.LogInformation(ex, @"Failed to complete process in background mode.");
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, @"Failed to complete process in background mode.");
            throw;
        }
    }

    /// <summary>
    /// Returns the context unchanged when there is no perform context, the job has no id, or the
    /// cache holds no token for that job.
    /// </summary>
    private ResponseContextDto OverwriteUserTokenInResponseContext(ResponseContextDto context,
        PerformContext performContext, CancellationToken cToken)
    {
        if (performContext != null)
        {
            var backgroundJob = performContext.BackgroundJob;
            if (backgroundJob is { Id: not null })
            {
                // For job id "42" the key is "NewTokenForRestartedBackgroundProcess_42".
                var tokenKey = "NewTokenForRestartedBackgroundProcess_" + performContext.BackgroundJob.Id;
                var newTokenForRestartedBackgroundProcess = _cache.TryGet<string>(tokenKey, token: cToken);

                // Only the token is replaced; the scheme and host are carried over from the
                // original context.
                context = newTokenForRestartedBackgroundProcess.HasValue
                    ? new ResponseContextDto(context.Scheme, context.Host, newTokenForRestartedBackgroundProcess.Value)
                    : context;
            }
        }

        return context;
    }
}
