/*
 * Keeps records of long-running export jobs that run on Hangfire. Each process is stored with its
 * owner, parameters and subscriptions through repositories, but the status shown to users is read
 * from Hangfire job storage rather than from the database. CreateAsync saves the record, attaches
 * success-only continuations that collect artefacts and stamp the end time, schedules deletion
 * after a configured number of days, and then requeues the job to start it. Restart, cancel and
 * download first resolve the live status and check it against the operation; for
 * artefact-producing types they look past a succeeded parent job to its artefact continuation.
 * Public methods that return operation results catch exceptions and return them as error results.
 */
using AutoMapper;
using Hangfire;
using Hangfire.Storage;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Core.SerializationTypes.LongRunning.HangfireModels;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;
using ZaldeTec.ViewModels.BackgroundProcesses;
using System.Text.Json;
using System.Transactions;
using ZiggyCreatures.Caching.Fusion;

namespace ZaldeTec.Services.BackgroundProcesses
{
    /// <summary>
    /// Status comes from two Hangfire views supplied by the keeper. Job data from the storage
    /// connection gives the state name and the invoked method name. Job details from the monitoring
    /// API give the continuations, the state history and failure messages.
    /// </summary>
    public class BackgroundProcessesService : IBackgroundProcessesService
    {
        private readonly IBackgroundProcessesRepository _backgroundProcessesRepository;
        private readonly IBackgroundProcessArtefactsRepository _backgroundProcessArtefactsRepository;
        private readonly IBackgroundProcessSubscriptionsRepository _backgroundProcessSubscriptionsRepository;
        private readonly ISettingsService _settingsService;
        private readonly IMapper _mapper;
        private readonly IUsersService _usersService;
        private readonly IBackgroundJobClient _backgroundJobClient;
        /// <summary>
        /// Supplies both the Hangfire storage connection and the monitoring API used by every
        /// status and history lookup in this class.
        /// </summary>
        private readonly IBackgrounJobStorageKeeper _backgroundJobStorageConnectionKeeper;
        private readonly IBackgroundProcessArtefactsService _backgroundProcessArtefactsService;
        private readonly IHttpContextAccessor _context;
        private readonly IFilesService _filesService;
        /// <summary>
        /// Holds the bearer token saved by RestartAsync, keyed by the id of the job that gets
        /// requeued.
        /// </summary>
        private readonly IFusionCache _cache;
        private readonly ILogger<BackgroundProcessesService> _logger;
        private readonly IStringLocalizer<BackgroundProcess> _localizer;

        public BackgroundProcessesService(
            IBackgroundProcessesRepository backgroundProcessesRepository,
            IBackgroundProcessSubscriptionsRepository backgroundProcessSubscriptionsRepository,
            ISettingsService settingsService,
            IMapper mapper,
            IUsersService usersService,
            IBackgroundJobClient backgroundJobClient,
            IBackgrounJobStorageKeeper backgroundJobStorageConnectionKeeper,
            IBackgroundProcessArtefactsService backgroundProcessArtefactsService,
            IHttpContextAccessor context,
            IFilesService filesService,
            IFusionCacheProvider fusionCacheProvider,
            ILogger<BackgroundProcessesService> logger,
            IStringLocalizer<BackgroundProcess> localizer,
            IBackgroundProcessArtefactsRepository backgroundProcessArtefactsRepository)
        {
            _backgroundProcessesRepository = backgroundProcessesRepository;
            _backgroundProcessArtefactsRepository = backgroundProcessArtefactsRepository;
            _backgroundProcessSubscriptionsRepository = backgroundProcessSubscriptionsRepository;
            _settingsService = settingsService;
            _mapper = mapper;
            _usersService = usersService;
            _backgroundJobClient = backgroundJobClient;
            _backgroundJobStorageConnectionKeeper = backgroundJobStorageConnectionKeeper;
            _backgroundProcessArtefactsService = backgroundProcessArtefactsService;
            _context = context;
            _filesService = filesService;
            // Takes the named cache "BackgroundProcesses" from the provider, so token entries live
            // apart from other caches.
            _cache = fusionCacheProvider.GetCache("BackgroundProcesses");
            _logger = logger;
            _localizer = localizer;
        }

        /// <summary>
        /// Builds one page of the current user's processes. Each process's status is read from
        /// Hangfire during mapping; ordering, filtering, search and paging then run in memory on
        /// the mapped DTOs.
        /// </summary>
        public async Task<IOperationResult<PagedList<IBackgroundProcessDto>>> GetPageByCurrentUserAsync(BackgroundProcessPageRequest request, CancellationToken cToken = default)
        {
            try
            {
                var currentUserId = await _usersService.GetCurrentUserIdAsync();

                // Stamps end times on this user's unfinished processes whose jobs already failed,
                // so the list shows their end dates.
                await RegistrationDateForFailed(currentUserId, cToken);

                var actualResult = await _backgroundProcessesRepository.GetBySubscriberAsync(currentUserId, cToken);
                PagedList<IBackgroundProcessDto>? pagedList = null;

                // Mapping performs storage lookups per process before any paging, so every
                // subscribed process is resolved, not just the requested page.
                if (actualResult.Status is StatusOperation.Ok)
                    pagedList = Map(actualResult.Result!)
                        .AsQueryable()
                        .ApplyOrdering(request)
                        .ApplyFilter(request)
                        .ApplySearchFilter(request)
                        .ToPagedList(request);

                // Ok becomes Success with the page. Any other repository status is passed through
                // with its exception when there is one, and the page stays null because mapping
                // was skipped.
                var result = actualResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(pagedList)
                    : actualResult.Exception is null
                        ? new OperationResult<PagedList<IBackgroundProcessDto>>(actualResult.Status, pagedList)
                        : new OperationResult<PagedList<IBackgroundProcessDto>>(actualResult.Status, actualResult.Exception, pagedList);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<PagedList<IBackgroundProcessDto>>(e);
            }
        }

        /// <summary>
        /// Returns the processes whose subscription for the current user is not yet marked as
        /// notified, after stamping end times of failed ones.
        /// </summary>
        [Obsolete("Не должен использоваться, тк поменяли контракт с фронтом. Удалить после ввода отдельного функционала Уведомлений")]
        public async Task<IOperationResult<IEnumerable<IBackgroundProcessDto>>> GetUnreadAsync(CancellationToken cToken = default)
        {
            try
            {
                var currentUserId = await _usersService.GetCurrentUserIdAsync();

                await RegistrationDateForFailed(currentUserId, cToken);

                var actualResult = await _backgroundProcessSubscriptionsRepository.GetBySubscriberAsync(currentUserId, cToken);
                // Each matching subscription contributes its process; a process appears once per
                // unnotified subscription of this user.
                var backgroundJobForUser = actualResult.Result!.Where(x => x.IsNotifiedOfCompletion == false).Select(x => x.BackgroundProcess);
                int unNotifiedCount = 0;
                if (backgroundJobForUser != null)
                    unNotifiedCount = await _backgroundProcessesRepository.GetUnNotifiedCountAsync(backgroundJobForUser, cToken);

                // The list overload of Map groups the result by process type, so the order follows
                // type rather than subscription order.
                var result = actualResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(Map(backgroundJobForUser!))
                    : actualResult.Exception is null
                        ? new OperationResult<IEnumerable<IBackgroundProcessDto>>(actualResult.Status, Map(backgroundJobForUser!))
                        : new OperationResult<IEnumerable<IBackgroundProcessDto>>(actualResult.Status, actualResult.Exception, Map(backgroundJobForUser!));

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IEnumerable<IBackgroundProcessDto>>(e);
            }
        }

        /// <summary>
        /// Builds download entries, one per artefact, pairing the stored path with the name offered
        /// to the user. It is allowed only when the resolved status is Succeeded; otherwise the
        /// check throws and the error is returned.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<DetailsDownloadableArchiveDto>>> GetDetailsDownloadableArtefactsAsync(int backgroundProcessId, CancellationToken cToken = default)
        {
            try
            {
                List<DetailsDownloadableArchiveDto> result = new List<DetailsDownloadableArchiveDto>();

                var backgroundProcessResult = await _backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);

                if (backgroundProcessResult.Status is StatusOperation.Ok)
                {
                    // For artefact-producing types this is the status of the artefact
                    // continuation, not of the export job itself.
                    var currentStatus = GetStatusAndMessage(backgroundProcessResult.Result!).status;
                    CheckingCompatibilityOperationWithStatus(currentStatus, BackgroundProcessOperation.Download);

                    foreach (var artefact in backgroundProcessResult.Result!.Artefacts)
                    {
                        // An artefact without a name cannot be located on disk, so the whole
                        // request fails rather than skipping it.
                        if (artefact == null || string.IsNullOrEmpty(artefact.Name))
                            throw new NotExistArtefactInfoException(_localizer["NotExistArtefactInfo"].ToString());

                        var type = backgroundProcessResult.Result.Type;
                        // The suffix depends on the process type: the three PDF types use ".pdf"
                        // and data export uses "_ExportData.txt". Any other type throws.
                        string fileExtension = type switch
                        {
                            BackgroundProcessType.ExportApplicationPdf or
                            BackgroundProcessType.ExportDashboardPdf or
                            BackgroundProcessType.ExportGraphPdf => ".pdf",
                            BackgroundProcessType.ExportApplicationData => "_ExportData.txt",
                            _ => throw new NotImplementedException()
                        };

                        // A single missing or defective file turns the whole response into
                        // NotFound, discarding entries already collected.
                        var artefactResult = _filesService.GetDetailsDownloadableArchive(artefact.Name, fileExtension);
                        if (artefactResult.Status is StatusOperation.NotFound)
                            return OperationResult.NotFound<IEnumerable<DetailsDownloadableArchiveDto>>(new Exception(_localizer["FileNotFoundOrDefective"].ToString()));

                        string fullFileName = $"uploaded_artefacts/{artefact.Name}";

                        // Every occurrence of the suffix is removed. For example, "report.pdf"
                        // gives "report", and "sales_ExportData.txt" gives "sales", which becomes
                        // "app_sales" below for data exports.
                        string includedFileName = artefactResult.Result!.IncludedFileName.Replace(fileExtension, string.Empty);
                        if (backgroundProcessResult.Result.Type == BackgroundProcessType.ExportApplicationData)
                            includedFileName = $"app_{includedFileName}";

                        result.Add(new (fullFileName, includedFileName));
                    }
                }

                IOperationResult<IEnumerable<DetailsDownloadableArchiveDto>> resultOperation = backgroundProcessResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(result)
                    : backgroundProcessResult.Exception is null
                        ? new OperationResult<IEnumerable<DetailsDownloadableArchiveDto>>(backgroundProcessResult.Status, result)
                        : new OperationResult<IEnumerable<DetailsDownloadableArchiveDto>>(backgroundProcessResult.Status, backgroundProcessResult.Exception, result);

                return resultOperation;

            }
            catch (Exception e)
            {
                return OperationResult.Error<IEnumerable<DetailsDownloadableArchiveDto>>(e);
            }
        }

        /// <summary>
        /// Registers a process for a Hangfire job that already exists under jobId, then starts that
        /// job by requeuing it. The current user becomes owner and first subscriber.
        /// </summary>
        public async Task<IOperationResult<IBackgroundProcessDto>> CreateAsync(string jobId, BackgroundProcessType type, IBackgroundProcessParametersDto backgroundProcessParametersDto, CancellationToken cToken = default)
        {
            try
            {
                var currentUserId = await _usersService.GetCurrentUserIdAsync();
                var parameters = _mapper.Map<BackgroundProcessParameters>(backgroundProcessParametersDto);

                // The owner is subscribed with IsNotifiedOfCompletion false, which is what
                // GetUnreadAsync later filters on.
                var entity = new BackgroundProcess
                {
                    JobId = jobId,
                    OwnerId = currentUserId,
                    Type = type,
                    DateTimeStart = DateTime.UtcNow,
                    Parameters = parameters,
                    Subscriptions = new List<BackgroundProcessSubscription>
                            {
                                new()
                                {
                                    SubscriberId = currentUserId,
                                    IsNotifiedOfCompletion = false
                                }
                            }
                };

                var actualResult = await _backgroundProcessesRepository.CreateAsync(entity, cToken);
                // Status is fixed to Processing instead of being read from storage, because the
                // job is only requeued further down.
                var dto = actualResult.Result is not null
                    ? Map(actualResult.Result, BackgroundProcessStatus.Processing)
                    : null;

                if (actualResult.Status is StatusOperation.Ok)
                {
                    int backgroundProcessId = actualResult.Result!.Id;
                    // For artefact types, a success-only continuation collects the produced files.
                    // ChildJobStatusAndId later finds this continuation by the
                    // AddAfterProcessAsync method name.
                    if (IsImpliesArtifacts(type))
                        _backgroundJobClient.ContinueJobWith(jobId, () =>
                        _backgroundProcessArtefactsService.AddAfterProcessAsync(jobId, backgroundProcessId, type, cToken),
                        JobContinuationOptions.OnlyOnSucceededState);

                    // A second success-only continuation records the end time. Its method name
                    // differs, so the child status lookup skips it.
                    _backgroundJobClient.ContinueJobWith(jobId, () =>
                        SetDateEndedAsync(backgroundProcessId, cToken),
                        JobContinuationOptions.OnlyOnSucceededState);

                    var settings = _settingsService.GetSettingsByGroup<BackgroundProcessSettings>();
                    // Deletion is scheduled from creation time. For example, a setting of 7
                    // removes the record and its files seven days after CreateAsync runs.
                    _backgroundJobClient.Schedule(() => DeleteAsync(backgroundProcessId, cToken), TimeSpan.FromDays(settings.BackgroundProcessesStorageTimeInDays.GetValue<int>()));

                    // Requeue returns false when Hangfire cannot change the job's state. The
                    // thrown exception is caught below and returned as an error result.
                    if (!_backgroundJobClient.Requeue(jobId))
                        throw new UnableStartJobException(_localizer["UnableStartJob"].ToString());
                }

                var result = actualResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(dto)
                    : actualResult.Exception is null
                        ? new OperationResult<IBackgroundProcessDto>(actualResult.Status, dto)
                        : new OperationResult<IBackgroundProcessDto>(actualResult.Status, actualResult.Exception, dto);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IBackgroundProcessDto>(e);
            }
        }

        /// <summary>
        /// Public form of the end-time stamp, used as a Hangfire continuation target. It loads the
        /// entity by id and then delegates to the private overload.
        /// </summary>
        public async Task<IOperationResult<IBackgroundProcessDto>> SetDateEndedAsync(int backgroundProcessId, CancellationToken cToken = default)
        {
            try
            {
                var backgroundProcessResult = await _backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);

                if (backgroundProcessResult is not null && backgroundProcessResult.Status == StatusOperation.Ok)
                {
                    await SetDateEndedAsync(backgroundProcessResult.Result!, cToken);
                }

                // The DTO status is looked up in storage because Map is called without an explicit
                // status.
                var dto = backgroundProcessResult.Result is not null
                    ? Map(backgroundProcessResult.Result)
                    : null;

                var result = backgroundProcessResult!.Status is StatusOperation.Ok
                    ? OperationResult.Success(dto)
                    : backgroundProcessResult.Exception is null
                        ? new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, dto)
                        : new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, backgroundProcessResult.Exception, dto);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IBackgroundProcessDto>(e);
            }
        }

        /// <summary>
        /// Scans unfinished processes of all users and stamps an end time on those whose job has
        /// failed.
        /// </summary>
        public async Task RegistrationDateForFailed(CancellationToken cToken = default)
        {
            var unfinishedBackgroundProcesses = await _backgroundProcessesRepository.GetUnfinishedAsync(cToken);
            if (unfinishedBackgroundProcesses.Status == StatusOperation.Ok)
            {
                var backgroundProcesses = unfinishedBackgroundProcesses.Result!.ToList();
                if (backgroundProcesses != null)
                {
                    foreach (var backgroundProcess in backgroundProcesses)
                    {
                        // Only the parent job's state is read here; the artefact continuation of
                        // artefact types is not examined.
                        var status = GetStatus(backgroundProcess.JobId!);

                        if (status == BackgroundProcessStatus.Failed)
                        {
                            await SetDateEndedAsync(backgroundProcess, cToken);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same scan as the overload above, restricted to processes that userId subscribes to; both
        /// list callers run it before reading.
        /// </summary>
        public async Task RegistrationDateForFailed(string userId, CancellationToken cToken = default)
        {
            var unfinishedBackgroundProcesses = await _backgroundProcessesRepository.GetUnfinishedBySubscriberAsync(userId,cToken);
            if (unfinishedBackgroundProcesses.Status == StatusOperation.Ok)
            {
                var backgroundProcesses = unfinishedBackgroundProcesses.Result?.ToList();
                foreach (var backgroundProcess in backgroundProcesses!)
                {
                    var status = GetStatus(backgroundProcess.JobId!);

                    if (status == BackgroundProcessStatus.Failed)
                    {
                        await SetDateEndedAsync(backgroundProcess, cToken);
                    }
                }                
            }
        }

        /// <summary>
        /// Restarts a failed process by requeuing its failed job, resetting its start time and
        /// saving the client's current bearer token for the job to pick up.
        /// </summary>
        public async Task<IOperationResult<IBackgroundProcessDto>> RestartAsync(int backgroundProcessId, CancellationToken cToken = default)
        {
            try
            {
                var backgroundProcessResult = await _backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
                BackgroundProcessStatus currentStatus = BackgroundProcessStatus.Unknown;
                
                if (backgroundProcessResult != null && backgroundProcessResult.Status is StatusOperation.Ok && backgroundProcessResult.Result != null)
                {
                    using TransactionScope transactionScope = new(TransactionScopeAsyncFlowOption.Enabled);
                    {
                        var connection = _backgroundJobStorageConnectionKeeper.GetConnection();
                        currentStatus = GetStatus(backgroundProcessResult.Result!.JobId!, connection);
                        string? jobId = backgroundProcessResult.Result!.JobId;
                        // When an artefact type's export succeeded, the failure can only be in the
                        // artefact continuation. That child job becomes the one checked and
                        // requeued, so jobId may differ from the stored JobId.
                        if (currentStatus == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(backgroundProcessResult.Result.Type))
                        {
                            (currentStatus, jobId) = ChildJobStatusAndId(jobId!, connection: connection);
                        }
                        // Only Failed passes for Restart. Unknown, for example when no artefact
                        // continuation is found, always throws.
                        CheckingCompatibilityOperationWithStatus(currentStatus, BackgroundProcessOperation.Restart);

                        backgroundProcessResult.Result.DateTimeStart = DateTime.UtcNow;
                        // The update result replaces the loaded one, so the remaining steps and
                        // the returned DTO use the saved entity.
                        backgroundProcessResult = await _backgroundProcessesRepository.UpdateAsync(backgroundProcessResult.Result.Id, backgroundProcessResult.Result, cToken);

                        if (backgroundProcessResult != null && backgroundProcessResult.Status is StatusOperation.Ok && backgroundProcessResult.Result != null)
                        {
                            // Artefacts and subscriptions are re-saved as loaded through their own
                            // repositories; any non-Ok result aborts the restart.
                            foreach (var artefact in backgroundProcessResult.Result.Artefacts)
                            {
                                var artefactResult = await _backgroundProcessArtefactsRepository.UpdateAsync(artefact.Id, artefact, cToken);

                                if (artefactResult!.Status is not StatusOperation.Ok)
                                    throw new UpdateOperationException(_localizer["UpdateFailed"].ToString());
                            }

                            foreach (var subscriber in backgroundProcessResult.Result.Subscriptions)
                            {
                                var subscriptionResult = await _backgroundProcessSubscriptionsRepository.UpdateAsync(subscriber.Id, subscriber, cToken);

                                if (subscriptionResult!.Status is not StatusOperation.Ok)
                                    throw new UpdateOperationException(_localizer["UpdateFailed"].ToString());
                            }

                            var token = _context.HttpContext.Request.Headers["Authorization"];
                            // The header value is split on whitespace and the second part is kept.
                            // For example, "Bearer abc" gives "abc"; a missing or single-part
                            // header throws and is returned as an error.
                            var newToken = token.ToString().Split()[1];
                            // The key uses the job that will actually run again, which for
                            // artefact types is the continuation id found above.
                            var newTokenCacheKeyName = $"NewTokenForRestartedBackgroundProcess_{jobId}";
                            _cache.Set(newTokenCacheKeyName, newToken, token: cToken);

                            if (!_backgroundJobClient.Requeue(jobId!))
                                throw new RejectOperationException(_localizer["RejectOperation", BackgroundProcessOperation.Restart.ToString()].ToString());

                            transactionScope.Complete();
                        }
                    }
                }


                // The DTO carries the status read before the requeue, which is Failed whenever the
                // restart went through.
                var dto = backgroundProcessResult!.Result is not null
                    ? Map(backgroundProcessResult.Result, currentStatus)
                    : null;

                var result = backgroundProcessResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(dto)
                    : backgroundProcessResult.Exception is null
                        ? new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, dto)
                        : new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, backgroundProcessResult.Exception, dto);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IBackgroundProcessDto>(e);
            }
        }

        /// <summary>
        /// Cancels a pending or running process by deleting its Hangfire job and stamping the end
        /// time.
        /// </summary>
        public async Task<IOperationResult<IBackgroundProcessDto>> CancelAsync(int backgroundProcessId, CancellationToken cToken = default)
        {
            try
            {
                var backgroundProcessResult = await _backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
                BackgroundProcessStatus currentStatus = BackgroundProcessStatus.Unknown;

                if (backgroundProcessResult?.Status == StatusOperation.Ok)
                {
                    var connection = _backgroundJobStorageConnectionKeeper.GetConnection();

                    currentStatus = GetStatus(backgroundProcessResult!.Result!.JobId!, connection);
                    string? jobId = backgroundProcessResult.Result.JobId;
                    // For artefact types whose export already succeeded, the artefact continuation
                    // is the job that is still pending, so it is the one deleted.
                    if (currentStatus == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(backgroundProcessResult.Result.Type))
                    {
                        (currentStatus, jobId) = ChildJobStatusAndId(jobId!, connection: connection);
                    }

                    // Only Awaiting, Scheduled and Processing pass; anything else throws before
                    // the job is touched.
                    CheckingCompatibilityOperationWithStatus(currentStatus, BackgroundProcessOperation.Cancel);

                    // Delete returns false when Hangfire refuses the state change. The record then
                    // keeps no end time because the exception skips the next step.
                    if (!_backgroundJobClient.Delete(jobId!))
                        throw new RejectOperationException(_localizer["RejectOperation", BackgroundProcessOperation.Cancel.ToString()].ToString());

                    // The end time comes from the job's state history if available; see
                    // GetDateTimeLastStatusOrNow.
                    await SetDateEndedAsync(backgroundProcessResult.Result, cToken);
                }

                var dto = backgroundProcessResult!.Result is not null
                    ? Map(backgroundProcessResult.Result, currentStatus)
                    : null;

                var result = backgroundProcessResult.Status is StatusOperation.Ok
                    ? OperationResult.Success(dto)
                    : backgroundProcessResult.Exception is null
                        ? new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, dto)
                        : new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, backgroundProcessResult.Exception, dto);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IBackgroundProcessDto>(e);
            }
        }

        /// <summary>
        /// Removes a process record and then its artefact files. It is the target of the deletion
        /// scheduled in CreateAsync.
        /// </summary>
        public async Task<IOperationResult<IBackgroundProcessDto>> DeleteAsync(int backgroundProcessId, CancellationToken cToken = default)
        {
            try
            {

                var backgroundProcessResult = await _backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);

                if (backgroundProcessResult?.Status == StatusOperation.Ok)
                {
                    await _backgroundProcessesRepository.DeleteByIdAsync(backgroundProcessResult.Result!.Id, cToken);
                }

                // Mapping uses the entity loaded before deletion, and its status is still read
                // from Hangfire storage.
                var dto = backgroundProcessResult!.Result is not null
                    ? Map(backgroundProcessResult.Result)
                    : null;

                if (backgroundProcessResult is not null && backgroundProcessResult?.Status == StatusOperation.Ok)
                {
                    var backgroundProcess = backgroundProcessResult.Result;
                    // Files are removed only for artefact-producing types that actually recorded
                    // artefacts.
                    if (backgroundProcess != null
                        && backgroundProcess.Artefacts != null
                        && backgroundProcess.Artefacts.Count > 0
                        && IsImpliesArtifacts(backgroundProcess.Type))
                    {
                        foreach (var artifact in backgroundProcessResult.Result!.Artefacts)
                        {
                            var artifactFileName = artifact.Name;
                            if (!string.IsNullOrEmpty(artifactFileName))
                            {
                                var resultFileActual = _filesService.DeleteBackgroundProcessArtifact(artifact.Name!);
                                // NotFound counts as success, so a file that is already gone does
                                // not produce a log entry.
                                bool succeeded = resultFileActual is not null && resultFileActual.Status is StatusOperation.Ok or StatusOperation.NotFound;
                                // A failed file deletion is only logged; the operation result
                                // still reflects the repository read.
                                if (!succeeded)
                                    _logger.LogError("An error occurred while delete background process artefact {FileName}", artifactFileName);
                            }
                        }
                    }
                }

                var result = backgroundProcessResult!.Status is StatusOperation.Ok
                    ? OperationResult.Success(dto)
                    : backgroundProcessResult.Exception is null
                        ? new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, dto)
                        : new OperationResult<IBackgroundProcessDto>(backgroundProcessResult.Status, backgroundProcessResult.Exception, dto);

                return result;
            }
            catch (Exception e)
            {
                return OperationResult.Error<IBackgroundProcessDto>(e);
            }
        }

        /// <summary>
        /// Throws UnsuitableStatusJobException unless status is in the allowed set for the
        /// operation. An operation outside Cancel, Restart and Download throws
        /// UnknownBackgroundProcessOperation.
        /// </summary>
        private void CheckingCompatibilityOperationWithStatus(
            BackgroundProcessStatus status,
            BackgroundProcessOperation bpOperation)
        {
            var validStatuses = bpOperation switch
            {
                BackgroundProcessOperation.Cancel => new[]
                {
                    BackgroundProcessStatus.Awaiting,
                    BackgroundProcessStatus.Scheduled,
                    BackgroundProcessStatus.Processing,
                },
                BackgroundProcessOperation.Restart => new[]
                {
                    BackgroundProcessStatus.Failed
                },
                BackgroundProcessOperation.Download => new[]
                {
                    BackgroundProcessStatus.Succeeded
                },
                _ => throw new UnknownBackgroundProcessOperation()
            };

            // Unknown and Absentee are never in an allowed set, so they always fail the check.
            if (!validStatuses.Contains(status))
            {
                // Builds a comma-separated list of the allowed statuses for the message. For
                // example, Cancel on a Failed job passes "Cancel", "Failed" and "Awaiting,
                // Scheduled, Processing".
                string strStatus = string.Empty;
                foreach (var validStatus in validStatuses)
                {
                    if (!string.IsNullOrEmpty(strStatus))
                        strStatus += ", ";
                    strStatus += validStatus.ToString();
                }

                throw new UnsuitableStatusJobException(_localizer["UnsuitableStatusJob", bpOperation.ToString(), status.ToString(), strStatus].ToString());
            }
        }

        /// <summary>
        /// Sets DateTimeEnd from the job's history and saves it. The returned repository result is
        /// ignored by every caller here.
        /// </summary>
        private async Task<IOperationResult<BackgroundProcess>> SetDateEndedAsync(BackgroundProcess backgroundProcess, CancellationToken cToken = default)
        {
            backgroundProcess.DateTimeEnd = GetDateTimeLastStatusOrNow(backgroundProcess.JobId!);
            return await _backgroundProcessesRepository.UpdateAsync(backgroundProcess.Id, backgroundProcess, cToken);
        }

        /// <summary>
        /// Resolves the user-facing status and, for failures, the exception message. Both are taken
        /// from the continuation job when an artefact type's export has succeeded.
        /// </summary>
        private (BackgroundProcessStatus status, string? message) GetStatusAndMessage(BackgroundProcess backgroundProcess)
        {
            var jobId = backgroundProcess.JobId;
            string? message = null;

            var connection = _backgroundJobStorageConnectionKeeper.GetConnection();
            var mApi = _backgroundJobStorageConnectionKeeper.GetMonitoringApi();
            BackgroundProcessStatus status = GetStatus(jobId!, connection);
            if (status == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(backgroundProcess.Type))
            {
                (status, jobId) = ChildJobStatusAndId(jobId!, mApi, connection);
                // A child still in Scheduled is reported as Processing, so the whole process shows
                // as running until its artefacts are collected.
                status = status == BackgroundProcessStatus.Scheduled
                    ? BackgroundProcessStatus.Processing
                    : status;
            }

            if (status == BackgroundProcessStatus.Failed)
            {
                // jobId may now be the child's id, so the message describes the artefact step's
                // failure.
                message = GetMessage(jobId!, mApi);
            }

            return (status, message);
        }

        /// <summary>
        /// Finds the first continuation of parentJobId that runs AddAfterProcessAsync and returns
        /// its status and id. If the parent has no Continuations property or no such child, it
        /// returns (Unknown, null).
        /// </summary>
        private (BackgroundProcessStatus status, string? jobId) ChildJobStatusAndId(
            string parentJobId,
            IMonitoringApi? mApi = null,
            IStorageConnection? connection = null)
        {

            BackgroundProcessStatus resultStatus = BackgroundProcessStatus.Unknown;
            string? resultJobId = null;

            mApi ??= _backgroundJobStorageConnectionKeeper.GetMonitoringApi();
            connection ??= _backgroundJobStorageConnectionKeeper.GetConnection();

            // Hangfire stores continuations as a JSON list in the parent's job properties; each
            // entry gives a child JobId.
            if (mApi.JobDetails(parentJobId).Properties.TryGetValue("Continuations", out string? continuations))
            {
                var continuationsValue = JsonSerializer.Deserialize<List<Continuation>>(JsonDocument.Parse(continuations));
                foreach (var childJob in continuationsValue!)
                {
                    var childJobData = connection.GetJobData(childJob.JobId);
                    // The method-name filter turns other continuations, such as the end-time
                    // stamp, into Absentee so they are skipped.
                    BackgroundProcessStatus childStatus = ParseStatus(childJobData, nameof(IBackgroundProcessArtefactsService.AddAfterProcessAsync));
                    if (childStatus != BackgroundProcessStatus.Absentee)
                    {
                        resultStatus = childStatus;
                        resultJobId = childJob.JobId;
                        break;
                    }
                }
            }

            return (resultStatus, resultJobId);
        }

        /// <summary>
        /// Returns the ExceptionMessage recorded on the first Failed entry in the job's state
        /// history, or null when there is no such entry or key.
        /// </summary>
        private string? GetMessage(string jobId, IMonitoringApi? mApi = null)
        {
            string? message = null;
            mApi ??= _backgroundJobStorageConnectionKeeper.GetMonitoringApi();

            var jobDetails = mApi.JobDetails(jobId);
            var failedHistoryInstance = jobDetails.History.FirstOrDefault(x => x.StateName == nameof(BackgroundProcessStatus.Failed));
            failedHistoryInstance?.Data.TryGetValue("ExceptionMessage", out message);

            return message;
        }

        /// <summary>
        /// Reads the job's current state name from storage. Missing jobs give Absentee, and
        /// unrecognised names give Unknown.
        /// </summary>
        private BackgroundProcessStatus GetStatus(string jobId, IStorageConnection? connection = null)
        {
            connection ??= _backgroundJobStorageConnectionKeeper.GetConnection();
            var jobData = connection.GetJobData(jobId);
            return ParseStatus(jobData);
        }

        /// <summary>
        /// When methodName is given, a job invoking a different method counts as Absentee, the same
        /// as a missing job.
        /// </summary>
        private BackgroundProcessStatus ParseStatus(JobData? jobData, string? methodName = null)
        {
            if (jobData is null || !IsMatchMethodName(methodName, jobData))
                return BackgroundProcessStatus.Absentee;

            // The Hangfire state name is parsed by name into the enum. For example, "Failed" maps
            // to Failed, and a state with no matching member maps to Unknown.
            bool parseResult = Enum.TryParse(jobData.State, out BackgroundProcessStatus statusEnum);
            if (!parseResult)
                return BackgroundProcessStatus.Unknown;

            return statusEnum;
        }

        private bool IsMatchMethodName(string? methodName, JobData jobData)
        {
            return methodName is null || methodName.Equals(jobData.Job.Method.Name);
        }

        /// <summary>
        /// Maps one entity to the typed DTO for its process type. AutoMapper receives a tuple of
        /// the entity and a (status, message) pair.
        /// </summary>
        private IBackgroundProcessDto Map(BackgroundProcess backgroundProcess,
            BackgroundProcessStatus backgroundProcessStatus = BackgroundProcessStatus.Unknown,
            string? message = null)
        {
            // Unknown means the caller did not know the status, so it is read from storage. Only
            // the status is used here; the message stays as passed.
            backgroundProcessStatus = backgroundProcessStatus != BackgroundProcessStatus.Unknown
                ? backgroundProcessStatus
                : GetStatusAndMessage(backgroundProcess).status;

            // Covers the same four types as IsImpliesArtifacts; any other type throws.
            return backgroundProcess.Type switch
            {
                BackgroundProcessType.ExportApplicationPdf => _mapper.Map<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),
                BackgroundProcessType.ExportDashboardPdf => _mapper.Map<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),
                BackgroundProcessType.ExportGraphPdf => _mapper.Map<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),
                BackgroundProcessType.ExportApplicationData => _mapper.Map<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),
                _ => throw new NotImplementedException()
            };
        }

        /// <summary>
        /// Maps in four passes, one per process type, each with a status and message lookup per
        /// process. Output is grouped by type, and processes of other types are left out instead of
        /// throwing.
        /// </summary>
        private IEnumerable<IBackgroundProcessDto> Map(IEnumerable<BackgroundProcess> backgroundProcesses)
        {
            // These projections are lazy, so the storage lookups run when AutoMapper enumerates
            // them.
            var process1 = backgroundProcesses.Where(x => x.Type == BackgroundProcessType.ExportApplicationPdf).Select(x => (x, GetStatusAndMessage(x)));
            var process1Mapped = _mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>>(process1);

            var process2 = backgroundProcesses.Where(x => x.Type == BackgroundProcessType.ExportDashboardPdf).Select(x => (x, GetStatusAndMessage(x)));
            var process2Mapped = _mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>>(process2);

            var process3 = backgroundProcesses.Where(x => x.Type == BackgroundProcessType.ExportGraphPdf).Select(x => (x, GetStatusAndMessage(x)));
            var process3Mapped = _mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>>(process3);

            var process4 = backgroundProcesses.Where(x => x.Type == BackgroundProcessType.ExportApplicationData).Select(x => (x, GetStatusAndMessage(x)));
            var process4Mapped = _mapper.Map<IEnumerable<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>>(process4);

            List<IBackgroundProcessDto> result = new List<IBackgroundProcessDto>();
            result.AddRange(process1Mapped);
            result.AddRange(process2Mapped);
            result.AddRange(process3Mapped);
            result.AddRange(process4Mapped);

            return result;
        }

        /// <summary>
        /// Uses the CreatedAt of the first entry in the job's state history as the end time, and
        /// falls back to the current UTC time when details or history are null.
        /// </summary>
        private DateTime GetDateTimeLastStatusOrNow(string jobId)
        {
            var backgroundJobForJobId = _backgroundJobStorageConnectionKeeper.GetMonitoringApi().JobDetails(jobId);

            DateTime dateTimeEnd = DateTime.UtcNow;
            if (backgroundJobForJobId != null && backgroundJobForJobId.History != null)
                dateTimeEnd = backgroundJobForJobId.History[0].CreatedAt;

            return dateTimeEnd;
        }

        /// <summary>
        /// Lists the types whose jobs produce files. This decides whether artefact continuations
        /// are added, child jobs are resolved and files are deleted.
        /// </summary>
        private static bool IsImpliesArtifacts(BackgroundProcessType type)
        {
            return type switch
            {
                BackgroundProcessType.ExportApplicationPdf or
                BackgroundProcessType.ExportDashboardPdf or
                BackgroundProcessType.ExportGraphPdf or
                BackgroundProcessType.ExportApplicationData => true,
                _ => false
            };
        }
    }
}
