/*
 * Tracks long-running export jobs by pairing database records of background processes with the
 * state of their Hangfire jobs. The status shown to users is worked out from Hangfire storage each
 * time a record is mapped. For export types that yield artefacts, that status comes from the
 * archive continuation once the main job has succeeded. CreateAsync saves the record, attaches
 * continuations for artefact collection and the end date, and schedules deletion, then requeues
 * the parent job. Reads first stamp end dates on failed processes. Restart, Cancel and Download
 * check that the derived status allows the operation before acting. Most public methods turn
 * exceptions into OperationResult errors instead of throwing. DeleteAsync is the exception: it
 * rethrows cancellation.
 */
using AutoMapper;

using Hangfire;
using Hangfire.States;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;

using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.TransactionsInfrastructure.Distributed.Enlistments;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Exceptions.BackgroundProcesses;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;

using System.Linq.Expressions;
using System.Text.Json;
using System.Transactions;

using Continuation = ZaldeTec.Core.SerializationTypes.LongRunning.HangfireModels.Continuation;
using IBackgroundProcessParametersDto = ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.IBackgroundProcessParametersDto;
using BackgroundProcessSettings = ZaldeTec.Core.SerializationTypes.BackgroundProcessSettings;

namespace ZaldeTec.Services.BackgroundProcesses;

public class BackgroundProcessesService : IBackgroundProcessesService
{
    private readonly IBackgroundProcessesRepository _backgroundProcessesRepository;
    private readonly IBackgroundProcessArtefactsRepository _backgroundProcessArtefactsRepository;
    private readonly IBackgroundProcessSubscriptionsRepository _backgroundProcessSubscriptionsRepository;
    private readonly ZaldeTec.Core.Interfaces.Services.ISettingsService _settingsService;
    private readonly IMapper _mapper;
    private readonly IUsersService _usersService;
    private readonly IBackgroundJobClient _backgroundJobClient;
    /// <summary>
    /// Supplies both the per-call storage connections, which callers dispose, and the monitoring
    /// API used for job details, properties and state history.
    /// </summary>
    private readonly IBackgrounJobStorageKeeper _backgroundJobStorageConnectionKeeper;
    private readonly IBackgroundProcessArtefactsService _backgroundProcessArtefactsService;
    private readonly IHttpContextAccessor _context;
    private readonly IFilesService _filesService;
    /// <summary>
    /// Named cache partition used only by RestartAsync to pass the caller's token on to the
    /// requeued job.
    /// </summary>
    private readonly ICacheService _cache;
    private readonly ILogger<BackgroundProcessesService> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;

    public BackgroundProcessesService(
        IBackgroundProcessesRepository backgroundProcessesRepository,
        IBackgroundProcessSubscriptionsRepository backgroundProcessSubscriptionsRepository,
        ZaldeTec.Core.Interfaces.Services.ISettingsService settingsService,
        IMapper mapper,
        IUsersService usersService,
        IBackgroundJobClient backgroundJobClient,
        IBackgrounJobStorageKeeper backgroundJobStorageConnectionKeeper,
        IBackgroundProcessArtefactsService backgroundProcessArtefactsService,
        IHttpContextAccessor context,
        IFilesService filesService,
        ICacheProvider cacheProvider,
        ILogger<BackgroundProcessesService> logger,
        IStringLocalizer<SharedResource> localizer,
        IBackgroundProcessArtefactsRepository backgroundProcessArtefactsRepository
    )
    {
        this._backgroundProcessesRepository = backgroundProcessesRepository;
        this._backgroundProcessArtefactsRepository = backgroundProcessArtefactsRepository;
        this._backgroundProcessSubscriptionsRepository = backgroundProcessSubscriptionsRepository;
        this._settingsService = settingsService;
        this._mapper = mapper;
        this._usersService = usersService;
        this._backgroundJobClient = backgroundJobClient;
        this._backgroundJobStorageConnectionKeeper = backgroundJobStorageConnectionKeeper;
        this._backgroundProcessArtefactsService = backgroundProcessArtefactsService;
        this._context = context;
        this._filesService = filesService;
        // The partition is resolved once per service instance, under the fixed name
        // "BackgroundProcesses".
        this._cache = cacheProvider.GetCache("BackgroundProcesses");
        this._logger = logger;
        this._localizer = localizer;
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<PagedList<IBackgroundProcessDto>>> GetPageByCurrentUserAsync(BackgroundProcessPageRequest request, CancellationToken cToken = default)
    {
        try
        {
            var currentUserId = await this._usersService.GetCurrentUserIdAsync();
            // The end-date continuation registered in CreateAsync runs only on success. Failed
            // jobs therefore get their DateTimeEnd here, before the page is built.
            await this.RegistrationDateForFailed(currentUserId, cToken);

            var bpsResult = await this._backgroundProcessesRepository.GetBySubscriberAsync(currentUserId, cToken);

            PagedList<IBackgroundProcessDto>? result = null;
            if (bpsResult.Status == StatusOperation.Success)
            {
                // Paging happens in memory after mapping. Every process the user subscribes to is
                // mapped first, and each mapping opens a Hangfire connection to derive its status.
                // For example, 200 subscribed processes with a page size of 20 still cost 200
                // status lookups.
                result = this.Map(bpsResult.Result)
                    .AsQueryable()
                    .ApplyOrdering(request)
                    .ApplyFilter(request)
                    .ApplySearchFilter(request)
                    .ToPagedList(request);
            }

            // On success the paged list is wrapped. Otherwise the repository status is passed on,
            // with its exception when there is one, and the result stays null.
            return bpsResult.Status == StatusOperation.Success ? OperationResult.Success(result) :
                         bpsResult.Exception == null ? new OperationResult<PagedList<IBackgroundProcessDto>>(bpsResult.Status, result) :
                                                       new OperationResult<PagedList<IBackgroundProcessDto>>(bpsResult.Status, bpsResult.Exception, result);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<PagedList<IBackgroundProcessDto>>(ex);
        }
    }

    /// <inheritdoc/>
    [Obsolete("Не должен использоваться, тк поменяли контракт с фронтом. Удалить после ввода отдельного функционала Уведомлений")]
    public async Task<IOperationResult<IEnumerable<IBackgroundProcessDto>>> GetUnreadAsync(CancellationToken cToken = default)
    {
        try
        {
            var currentUserId = await this._usersService.GetCurrentUserIdAsync();
            // Stamps end dates on failed jobs first, for the same reason as in the paged read.
            await this.RegistrationDateForFailed(currentUserId, cToken);

            var subscriptionsResult = await this._backgroundProcessSubscriptionsRepository.GetBySubscriberAsync(currentUserId, cToken);
            // Collects the distinct process ids that still have an unnotified subscription for
            // this user. Several subscriptions to one process therefore yield a single id.
            var result = await subscriptionsResult.Compose(query => query
                .Where(bps => bps.IsNotifiedOfCompletion == false)
                .Select(bps => bps.BackgroundProcessId)
                .Distinct()
                .ToListAsync(cToken));

            if (result.Status == StatusOperation.Success)
            {
                // The subscriptions are flagged as notified before the processes are loaded. A
                // repeated call returns none of these ids.
                await this._backgroundProcessSubscriptionsRepository.UpdateByIdsByNotifiedAsync(result.Result, currentUserId, cToken);
            }

            IEnumerable<IBackgroundProcessDto>? dtos = null;
            if (result.Status == StatusOperation.Success)
            {
                // Mapping a collection groups the DTOs by process type, so the returned order is
                // by type group, not by id.
                dtos = this.Map((await this._backgroundProcessesRepository.GetByIdsAsync(result.Result, cToken)).Result);
            }

            return result.Status == StatusOperation.Success ? OperationResult.Success(dtos) :
                         result.Exception == null ? new OperationResult<IEnumerable<IBackgroundProcessDto>>(result.Status, dtos) :
                                                    new OperationResult<IEnumerable<IBackgroundProcessDto>>(result.Status, result.Exception, dtos);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IEnumerable<IBackgroundProcessDto>>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IEnumerable<DetailsDownloadableArchiveDto>>> GetDetailsDownloadableArtefactsAsync(int backgroundProcessId, CancellationToken cToken = default)
    {
        try
        {
            var details = new List<DetailsDownloadableArchiveDto>();
            var getResult = await this._backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
            if (getResult.Status == StatusOperation.Success)
            {
                // Download needs Succeeded. For artefact types the status is that of the
                // AddAfterProcessAsync continuation, so the request is refused until the archive
                // step has succeeded. The thrown exception becomes an Error result.
                var status = this.GetStatusAndMessage(getResult.Result).Status;
                this.CheckingCompatibilityOperationWithStatus(status, BackgroundProcessOperation.Download);

                foreach (var artifact in getResult.Result.Artefacts)
                {
                    // A single null or unnamed artefact aborts the whole request with an
                    // exception, which is returned as an Error result.
                    if (artifact == null || string.IsNullOrEmpty(artifact.Name))
                    {
                        throw new NotExistArtefactInfoException(this._localizer["BackgroundProcess.NotExistArtefactInfo"].ToString());
                    }

                    // The extension of the file inside the archive depends on the process type.
                    // Types outside these four throw NotImplementedException, which also ends as
                    // an Error result.
                    var includedFileExtension = getResult.Result.Type switch
                    {
                        BackgroundProcessType.ExportApplicationPdf or
                        BackgroundProcessType.ExportDashboardPdf or
                        BackgroundProcessType.ExportGraphPdf => ".pdf",

                        BackgroundProcessType.ExportApplicationData => "_ExportData.txt",

                        _ => throw new NotImplementedException()
                    };
                    var fileDataOfArtifact = this._filesService.GetDetailsDownloadableArchive(artifact.Name, includedFileExtension);

                    // A missing or defective archive returns NotFound at once. Details already
                    // gathered for earlier artefacts are discarded.
                    if (fileDataOfArtifact.Status == StatusOperation.NotFound)
                    {
                        return OperationResult.NotFound<IEnumerable<DetailsDownloadableArchiveDto>>(new Exception(this._localizer["BackgroundProcess.FileNotFoundOrDefective"].ToString()));
                    }

                    var fileOfArtifactPath = $"uploaded_artefacts/{artifact.Name}";
                    // The display name is the included file name with every occurrence of the
                    // extension removed. For example, "report.pdf" becomes "report", and
                    // "Q1_ExportData.txt" becomes "Q1" and then "app_Q1".
                    var fileNameOfArtifact = fileDataOfArtifact.Result.IncludedFileName!.Replace(includedFileExtension, string.Empty);
                    if (getResult.Result.Type == BackgroundProcessType.ExportApplicationData)
                    {
                        fileNameOfArtifact = $"app_{fileNameOfArtifact}";
                    }

                    details.Add(new DetailsDownloadableArchiveDto(
                        Path: fileOfArtifactPath,
                        IncludedFileName: fileNameOfArtifact));
                }
            }


            // When the lookup fails, the empty details list is returned with the repository
            // status.
            return getResult.Status == StatusOperation.Success ? OperationResult.Success(details) :
                         getResult.Exception == null ? new OperationResult<IEnumerable<DetailsDownloadableArchiveDto>>(getResult.Status, details) :
                                                       new OperationResult<IEnumerable<DetailsDownloadableArchiveDto>>(getResult.Status, getResult.Exception, details);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IEnumerable<DetailsDownloadableArchiveDto>>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IBackgroundProcessDto>> CreateAsync(string jobId, BackgroundProcessType type, IBackgroundProcessParametersDto backgroundProcessParametersDto, CancellationToken cToken = default)
    {
        try
        {
            // The current user becomes both the owner and the only initial subscriber.
            var currentUserId = await this._usersService.GetCurrentUserIdAsync();
            var ggg = this._mapper.Map<BackgroundProcessParameters>(backgroundProcessParametersDto);
            // DateTimeEnd is left unset here. It is filled later by the success continuation, by
            // the failure stamping, or by CancelAsync.
            var backgroundProcess = new BackgroundProcess()
            {
                JobId = jobId,
                OwnerId = currentUserId,
                Type = type,
                DateTimeStart = DateTime.UtcNow,
                Parameters = ggg,
                Subscriptions = new()
                {
                    new()
                    {
                        SubscriberId = currentUserId,
                        IsNotifiedOfCompletion = false
                    }
                }
            };
            var createResult = await this._backgroundProcessesRepository.CreateAsync(backgroundProcess, cToken);

            // The DTO is marked Processing directly, so no Hangfire lookup is made for a job that
            // has not been requeued yet.
            var backgroundProcessConfigured = createResult.Result == null ? null : this.Map(createResult.Result, BackgroundProcessStatus.Processing);
            if (createResult.Status == StatusOperation.Success)
            {
                var backgroundProcessId = createResult.Result!.Id;
                // For artefact-producing types, AddAfterProcessAsync runs after the parent
                // succeeds. ChildJobStatusAndId later finds it among the parent's continuations by
                // that method name.
                if (IsImpliesArtifacts(type))
                {
                    // Continuation job ids are not stored. They are found again later through the
                    // parent job's "Continuations" property.
                    var continuationJobId = this._backgroundJobClient.ContinueJobWith(
                        parentId: jobId,
                        methodCall: () => this._backgroundProcessArtefactsService.AddAfterProcessAsync(jobId, backgroundProcessId, type, cToken),
                        options: JobContinuationOptions.OnlyOnSucceededState);
                }
                // This continuation also runs only when the parent succeeds. Failed and cancelled
                // processes get their end date elsewhere in this class.
                var continuationJobId2 = this._backgroundJobClient.ContinueJobWith(
                    parentId: jobId,
                    methodCall: () => this.SetDateEndedAsync(backgroundProcessId, cToken),
                    options: JobContinuationOptions.OnlyOnSucceededState);

                var cSettings = this._settingsService.GetSettingsByGroup<BackgroundProcessSettings>();
                // Deletion is scheduled at creation whatever the outcome. For example, a setting
                // of 30 days removes the record and its artefact files 30 days after creation.
                var jobDeletion = this._backgroundJobClient.Schedule(
                    methodCall: () => this.DeleteAsync(backgroundProcessId, cToken),
                    delay: TimeSpan.FromDays(cSettings.BackgroundProcessesStorageTimeInDays.GetValue<int>()));

                // The parent job is requeued only after its continuations and deletion are
                // registered. If requeueing returns false, UnableStartJobException becomes an
                // Error result, while the saved record and the scheduled jobs remain.
                var successStart = this._backgroundJobClient.Requeue(jobId);
                if (!successStart)
                {
                    throw new UnableStartJobException(this._localizer["BackgroundProcess.UnableStartJob"].ToString());
                }
            }

            return createResult.Status == StatusOperation.Success ? OperationResult.Success(backgroundProcessConfigured) :
                         createResult.Exception == null ? new OperationResult<IBackgroundProcessDto>(createResult.Status, backgroundProcessConfigured) :
                                                          new OperationResult<IBackgroundProcessDto>(createResult.Status, createResult.Exception, backgroundProcessConfigured);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IBackgroundProcessDto>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IBackgroundProcessDto>> SetDateEndedAsync(int backgroundProcessId, CancellationToken cToken = default)
    {
        try
        {
            IOperationResult<BackgroundProcess> getResult = await this._backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
            if (getResult != null && getResult.Status == StatusOperation.Success)
            {
                // The private overload stamps DateTimeEnd from Hangfire history and saves it. Its
                // update result replaces the lookup result, so the returned DTO reflects the save.
                getResult = await this.SetDateEndedAsync(getResult.Result!, cToken);
            }


            // Map is called without a status, so GetStatusAndMessage derives the status from
            // Hangfire again.
            return getResult.Status == StatusOperation.Success ? OperationResult.Success(getResult.Result != null ? this.Map(getResult.Result) : null) :
                         getResult.Exception == null ? new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result) : null) :
                                                       new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Exception, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result) : null);
        }
        catch (Exception ex) 
        {
            return OperationResult.Error<IBackgroundProcessDto>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task RegistrationDateForRangeOfFailedAsync(CancellationToken cToken = default)
    {
        // Covers unfinished processes of every user, unlike RegistrationDateForFailed, which is
        // limited to one subscriber.
        var bps = await this._backgroundProcessesRepository.GetUnfinishedAsync(cToken);
        if (bps != null && bps.Status == StatusOperation.Success && bps.Result != null)
        {
            var result = new List<BackgroundProcess>();
            foreach (var item in bps.Result)
            {
                // Each status lookup opens and disposes its own storage connection.
                var status = this.GetStatus(item.JobId);
                if (status == BackgroundProcessStatus.Failed)
                {
                    item.DateTimeEnd = this.GetDateTimeLastStatusOrNow(item.JobId);
                    result.Add(item);
                }
            }

            // All failed processes are saved in one batch. The update runs even when the list is
            // empty, and its result replaces bps for the check below.
            bps = await this._backgroundProcessesRepository.UpdateRangeAsync(result, cToken);
        }

        // Failures are not reported to the caller, except cancellation. That is rethrown so the
        // run ends as cancelled.
        if (bps != null && bps.Status == StatusOperation.Exception)
        {
            if (bps != null && bps.Exception is OperationCanceledException)
            {
                throw bps.Exception ?? new Exception();
            }
        }
    }

    /// <inheritdoc/>
    public async Task RegistrationDateForFailed(string userId, CancellationToken cToken = default)
    {
        // A non-success lookup is ignored. Each failed process is then saved on its own, and the
        // update results are not checked.
        var bps = await this._backgroundProcessesRepository.GetUnfinishedBySubscriberAsync(userId, cToken);
        if (bps.Status == StatusOperation.Success)
        {
            var backgroundProcesses = bps.Result.ToList();
            foreach (var bp in backgroundProcesses)
            {
                var status = this.GetStatus(bp.JobId);
                if (status == BackgroundProcessStatus.Failed)
                {
                    await this.SetDateEndedAsync(bp, cToken);
                }
            }
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IBackgroundProcessDto>> RestartAsync(int backgroundProcessId, CancellationToken cToken = default)
    {
        try
        {
            var getResult = await this._backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
            var status = BackgroundProcessStatus.Unknown;
            if (getResult != null && getResult.Status == StatusOperation.Success && getResult.Result != null)
            {
                // The scope flows across awaits, so the repository updates below join it. They
                // roll back if Complete is not reached, for example when an update fails or the
                // requeue is rejected.
                using (var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                using (var connection = this._backgroundJobStorageConnectionKeeper.GetConnection())
                {
                    status = this.GetStatus(getResult.Result.JobId, connection);
                    var jobId = getResult.Result.JobId;
                    // If the export itself succeeded, the target becomes the archive continuation.
                    // For example, a successful PDF export whose AddAfterProcessAsync job failed
                    // is restarted by requeueing that child job, not the export.
                    if (status == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(getResult.Result.Type))
                    {
                        var res = this.ChildJobStatusAndId(jobId, connection);
                        status = res.Status;
                        jobId = res.JobId;
                    }
                    // Only Failed can be restarted. Any other status throws
                    // UnsuitableStatusJobException, which is returned as an Error result.
                    this.CheckingCompatibilityOperationWithStatus(status, BackgroundProcessOperation.Restart);

                    // DateTimeStart is reset to now. DateTimeEnd is left as it was.
                    getResult.Result.DateTimeStart = DateTime.UtcNow;
                    getResult = await this._backgroundProcessesRepository.UpdateAsync(getResult.Result.Id, getResult.Result, cToken);

                    if (getResult != null && getResult.Status == StatusOperation.Success && getResult.Result != null)
                    {
                        // Artefacts and subscriptions are each saved again. Any non-success throws
                        // before Complete, which undoes the updates made in the scope.
                        foreach (var artifact in getResult.Result.Artefacts)
                        {
                            var updateRes = await this._backgroundProcessArtefactsRepository.UpdateAsync(artifact.Id, artifact, cToken);
                            if (updateRes.Status != StatusOperation.Success)
                            {
                                throw new UpdateOperationException(this._localizer["BackgroundProcess.UpdateFailed"].ToString());
                            }
                        }

                        foreach (var subscription in getResult.Result.Subscriptions)
                        {
                            var updateRes = await this._backgroundProcessSubscriptionsRepository.UpdateAsync(subscription.Id, subscription, cToken);
                            if (updateRes.Status != StatusOperation.Success)
                            {
                                throw new UpdateOperationException(this._localizer["BackgroundProcess.UpdateFailed"].ToString());
                            }
                        }

                        // The Authorization header is expected in the form "scheme token", split
                        // on whitespace. For example, "Bearer abc" yields "abc". A missing header
                        // or one without a space makes the indexer throw, which ends in an Error
                        // result.
                        var headerAuthorization = this._context.HttpContext!.Request.Headers["Authorization"];
                        var token = headerAuthorization.ToString().Split()[1];
                        // The key uses the id of the job actually requeued, which is the child id
                        // when the archive step is being restarted.
                        var key = $"NewTokenForRestartedBackgroundProcess_{jobId}";
                        await this._cache.SetAsync(key, token, token: cToken);

                        var successStart = this._backgroundJobClient.Requeue(jobId!);
                        if (!successStart) throw new RejectOperationException(this._localizer["BackgroundProcess.RejectOperation", BackgroundProcessOperation.Restart.ToString()].ToString());

                        // Completed only after the requeue succeeded, so the earlier updates
                        // commit only with a started job.
                        transactionScope.Complete();
                    }
                }
            }


            // The status found before the restart is passed in. If it equals the enum's default
            // value, Map asks Hangfire again.
            return getResult.Status == StatusOperation.Success ? OperationResult.Success(getResult.Result != null ? this.Map(getResult.Result, status) : null) :
                         getResult.Exception == null ? new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result, status) : null) :
                                                       new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Exception, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result, status) : null);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IBackgroundProcessDto>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IBackgroundProcessDto>> CancelAsync(int backgroundProcessId, CancellationToken cToken = default)
    {
        try
        {
            var getResult = await this._backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
            var status = BackgroundProcessStatus.Unknown;

            if (getResult != null && getResult.Status == StatusOperation.Success)
            {
                // Unlike restart, cancellation runs without a transaction scope.
                using (var connection = this._backgroundJobStorageConnectionKeeper.GetConnection())
                {
                    // This raw status is not converted from Enqueued to Processing, because that
                    // conversion happens only in GetStatusAndMessage. An Enqueued job therefore
                    // fails the Cancel check.
                    status = this.GetStatus(getResult.Result.JobId, connection);
                    var jobId = getResult.Result.JobId;
                    // When the export has succeeded, cancellation targets the archive continuation
                    // instead of the finished parent.
                    if (status == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(getResult.Result.Type))
                    {
                        var res = this.ChildJobStatusAndId(jobId, connection);
                        status = res.Status;
                        jobId = res.JobId;
                    }
                    // Cancel is allowed only for Awaiting, Scheduled and Processing. Otherwise an
                    // exception ends in an Error result.
                    this.CheckingCompatibilityOperationWithStatus(status, BackgroundProcessOperation.Cancel);


                    // Hangfire moves the job to its Deleted state. A false return throws
                    // RejectOperationException, and the end date is then not stamped.
                    var successDeletion = this._backgroundJobClient.Delete(jobId!);
                    if (!successDeletion) throw new RejectOperationException(this._localizer["BackgroundProcess.RejectOperation", BackgroundProcessOperation.Cancel.ToString()].ToString());
                    // The end date is read from the parent job's history, even when the child job
                    // was the one deleted.
                    await this.SetDateEndedAsync(getResult.Result!, cToken);
                }
            }


            return getResult.Status == StatusOperation.Success ? OperationResult.Success(getResult.Result != null ? this.Map(getResult.Result, status) : null) :
                         getResult.Exception == null ? new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result, status) : null) :
                                                       new OperationResult<IBackgroundProcessDto>(getResult.Status, getResult.Exception, getResult.Result != null ? this.Map((BackgroundProcess)getResult.Result, status) : null);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IBackgroundProcessDto>(ex);
        }
    }

    /// <inheritdoc/>
    public async Task<IOperationResult<IBackgroundProcessDto>> DeleteAsync(int backgroundProcessId, CancellationToken cToken = default)
    {
        try
        {
            var backgroundProcessResult = await this._backgroundProcessesRepository.GetByIdAsync(backgroundProcessId, cToken);
            // The DTO is built before deletion, which queries Hangfire for the status, so the
            // result can still describe the removed record.
            var backgroundProcessDto = (backgroundProcessResult?.Result == null) ? null : this.Map(backgroundProcessResult.Result);
            // Starts as the lookup result and is replaced by the delete result only when the
            // lookup succeeded.
            IOperationResult operationResult = backgroundProcessResult!;
            if (backgroundProcessResult != null && backgroundProcessResult.Status == StatusOperation.Success)
            {
                // The scope is entered only after a successful lookup. Artefact files are tied to
                // its outcome through enlistments instead of being deleted inline.
                using (var transactionScope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {
                    var bp = backgroundProcessResult.Result!;
                    if (bp.Artefacts?.Count > 0 && IsImpliesArtifacts(bp.Type))
                    {
                        foreach (var artefact in bp.Artefacts)
                        {
                            // If an artefact's physical path cannot be resolved, that file is
                            // skipped without any error.
                            var artefactPath = this._filesService.GetPhysicalPathOfBackgroundProcessArtifact(artefact.Name);
                            if (artefactPath != null && artefactPath.Status == StatusOperation.Success && artefactPath.Result != null)
                            {
                                // Transaction.Current is the ambient transaction opened by the
                                // scope above. Each artefact file path is passed to its own
                                // FileDeletionEnlistment, and its handling follows the
                                // transaction's prepare phase and outcome.
                                Transaction.Current!.EnlistVolatile(new FileDeletionEnlistment<BackgroundProcessesService>(
                                        filePath: artefactPath.Result,
                                        logger: this._logger,
                                        cToken: cToken),
                                    EnlistmentOptions.EnlistDuringPrepareRequired);
                            }
                        }
                    }

                    var deleteResult = await this._backgroundProcessesRepository.DeleteByIdAsync(backgroundProcessId, cToken);
                    if (deleteResult.Status == StatusOperation.Success)
                    {
                        // Cancellation is checked after the row delete but before Complete. A
                        // signal at this point leaves the scope uncompleted, and the resulting
                        // OperationCanceledException is logged and rethrown below.
                        cToken.ThrowIfCancellationRequested();

                        transactionScope.Complete();
                    }
                    operationResult = deleteResult;
                }
            }


            // Success returns the DTO captured before deletion. Cancellation inside an Exception
            // result is rethrown. Other exceptions are wrapped. An Exception status without an
            // exception, or a non-success status without one, reports the lookup status instead.
            return operationResult.Status switch
            {
                StatusOperation.Success => OperationResult.Success(backgroundProcessDto),
                StatusOperation.Exception => operationResult.Exception switch
                {
                    OperationCanceledException e => throw operationResult.Exception,

                    { } e => new OperationResult<IBackgroundProcessDto>(operationResult.Status, operationResult.Exception, backgroundProcessDto),

                    _ => new OperationResult<IBackgroundProcessDto>(backgroundProcessResult!.Status, backgroundProcessDto),
                },
                _ => operationResult.Exception is null ?
                    new OperationResult<IBackgroundProcessDto>(backgroundProcessResult!.Status, backgroundProcessDto) :
                    new OperationResult<IBackgroundProcessDto>(operationResult.Status, operationResult.Exception, backgroundProcessDto),
            };
        }
        catch (OperationCanceledException)
        {
            // When DeleteAsync runs as the scheduled Hangfire job, this token is the server's
            // cancel signal. The exception is rethrown so the job is seen as cancelled.
            this._logger.LogInformation("{LogInfo}", "The background processing server sent a cancel signal. Information about the background work: Delete background process.");
            throw;
        }
        catch (TransactionAbortedException) when ((cToken.IsCancellationRequested))
        {
            // An aborted transaction during cancellation is turned into OperationCanceledException
            // carrying the same token.
            this._logger.LogInformation("{LogInfo}", "The background processing server sent a cancel signal. Information about the background work: Delete background process.");
            throw new OperationCanceledException(cToken);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IBackgroundProcessDto>(ex);
        }
    }

    /// <summary>
    /// Проверяет статус для операции.
    /// </summary>
    /// <param name="status">Статус.</param>
    /// <param name="bpOperation">Операция.</param>
    /// <exception cref="UnknownBackgroundProcessOperation">Неизвестная операция.</exception>
    /// <exception cref="UnsuitableStatusJobException">Несоответствующий статус.</exception>
    private void CheckingCompatibilityOperationWithStatus(BackgroundProcessStatus status, BackgroundProcessOperation bpOperation)
    {
        // Only Cancel, Restart and Download have allowed status sets. Any other operation throws
        // before the status is checked.
        BackgroundProcessStatus[] targetStatuses;
        switch (bpOperation)
        {
            case BackgroundProcessOperation.Cancel:
                targetStatuses = [
                    BackgroundProcessStatus.Awaiting,
                    BackgroundProcessStatus.Scheduled,
                    BackgroundProcessStatus.Processing
                    ];
                break;
            case BackgroundProcessOperation.Restart:
                targetStatuses = [
                    BackgroundProcessStatus.Failed
                ];
                break;
            case BackgroundProcessOperation.Download:
                targetStatuses = [
                    BackgroundProcessStatus.Succeeded
                ];
                break;
            default:

                throw new UnknownBackgroundProcessOperation();
        }

        if (targetStatuses.Contains(status))
        {
            return;
        }
        // Builds a comma-separated list of allowed statuses for the message. For example,
        // cancelling a Failed process reports "Awaiting, Scheduled, Processing".
        var failMessage = string.Empty;
        foreach (var ts in targetStatuses)
        {
            if (!string.IsNullOrEmpty(failMessage))
            {
                failMessage += ", ";
            }

            failMessage += ts.ToString();
        }

        throw new UnsuitableStatusJobException(this._localizer["BackgroundProcess.UnsuitableStatusJob", bpOperation.ToString(), status.ToString(), failMessage].ToString());
    }

    /// <summary>
    /// Overwrites any existing DateTimeEnd and saves the whole entity. The caller receives the
    /// repository result unchanged.
    /// </summary>
    private async Task<IOperationResult<BackgroundProcess>> SetDateEndedAsync(BackgroundProcess backgroundProcess, CancellationToken cToken = default)
    {
        backgroundProcess.DateTimeEnd = this.GetDateTimeLastStatusOrNow(backgroundProcess.JobId);
        var updateResult = await this._backgroundProcessesRepository.UpdateAsync(backgroundProcess.Id, backgroundProcess, cToken);

        return updateResult;
    }

    /// <summary>
    /// Stamps each process from its own job history, then saves them all in one UpdateRangeAsync
    /// call. This call is made even when the collection is empty.
    /// </summary>
    private async Task<IOperationResult<IEnumerable<BackgroundProcess>>> SetDateEndedRangeAsync(IEnumerable<BackgroundProcess> backgroundProcesses, CancellationToken cToken = default)
    {
        foreach(var item in backgroundProcesses)
        {
            item.DateTimeEnd = this.GetDateTimeLastStatusOrNow(item.JobId);
        }

        var updateResult = await this._backgroundProcessesRepository.UpdateRangeAsync(backgroundProcesses, cToken);
        return updateResult;
    }

    /// <summary>
    /// Works out the status users see. For artefact types, a succeeded parent is replaced by its
    /// archive continuation, and a Scheduled child counts as Processing. A failure message is read
    /// only for Failed, from the job that status came from. Enqueued is reported as Processing. For
    /// example, a succeeded export whose archive job failed yields Failed with the archive job's
    /// exception message.
    /// </summary>
    private (BackgroundProcessStatus Status, string? Message) GetStatusAndMessage(BackgroundProcess backgroundProcess)
    {
        var jobId = backgroundProcess.JobId;
        string? description = null;
        using (var connection = this._backgroundJobStorageConnectionKeeper.GetConnection())
        {
            var mApi = this._backgroundJobStorageConnectionKeeper.GetMonitoringApi();
            var status = this.GetStatus(jobId, connection);

            if (status == BackgroundProcessStatus.Succeeded && IsImpliesArtifacts(backgroundProcess.Type))
            {
                // Проверка создания архива
                (status, jobId) = this.ChildJobStatusAndId(jobId, connection, mApi);
                status = status switch
                {
                    BackgroundProcessStatus.Scheduled => BackgroundProcessStatus.Processing,

                    _ => status,
                };
            }

            if (status == BackgroundProcessStatus.Failed)
            {
                description = this.GetMessage(jobId, mApi);
            }

            if (status == BackgroundProcessStatus.Enqueued)
            {
                status = BackgroundProcessStatus.Processing;
            }

            return (status, description);
        }
    }

    /// <summary>
    /// Reads the parent's "Continuations" property as JSON and returns the status and id of the
    /// first continuation whose job exists and calls AddAfterProcessAsync. The SetDateEndedAsync
    /// continuation is skipped because its method name differs. With no such property or no match,
    /// the result is Unknown with a null id. A monitoring API can be passed in to avoid getting
    /// another.
    /// </summary>
    private (BackgroundProcessStatus Status, string? JobId) ChildJobStatusAndId(string parentJobId, IStorageConnection connection, IMonitoringApi? mApi = null)
    {
        var status = BackgroundProcessStatus.Unknown;
        string? jobId = null;

        if (mApi == null)
        {
            mApi = this._backgroundJobStorageConnectionKeeper.GetMonitoringApi();
        }

        if (mApi.JobDetails(parentJobId).Properties.TryGetValue("Continuations", out string continuations))
        {
            var conts = JsonSerializer.Deserialize<List<Continuation>>(JsonDocument.Parse(continuations));
            foreach (var continuation in conts)
            {
                var childJobData = connection.GetJobData(continuation.JobId);
                var childJobStatus = this.ParseStatus(childJobData, methodName: "AddAfterProcessAsync");
                if (childJobStatus != BackgroundProcessStatus.Absentee)
                {
                    status = childJobStatus;
                    jobId = continuation.JobId;

                    break;
                }
            }
        }

        return (status, jobId);
    }

    private string? GetMessage(string jobId, IMonitoringApi? mApi = null)
    {
        string? failMessage = null;
        if (mApi == null)
        {
            mApi = this._backgroundJobStorageConnectionKeeper.GetMonitoringApi();
        }

        // Takes the first history entry in state Failed and reads its "ExceptionMessage" data.
        // Without such an entry or such data, the result is null.
        var mApiMessages = mApi.JobDetails(jobId).History;
        var msgTmp = mApiMessages.FirstOrDefault(x => x.StateName == "Failed");
        msgTmp?.Data.TryGetValue("ExceptionMessage", out failMessage);

        return failMessage;
    }

    /// <summary>
    /// Opens a connection for a single lookup and disposes it afterwards.
    /// </summary>
    private BackgroundProcessStatus GetStatus(string jobId)
    {
        using (var connection = this._backgroundJobStorageConnectionKeeper.GetConnection())
        {
            return this.GetStatus(jobId, connection);
        }
    }

    private BackgroundProcessStatus GetStatus(string jobId, IStorageConnection connection)
    {
        var jobData = connection.GetJobData(jobId);

        return this.ParseStatus(jobData);
    }

    /// <summary>
    /// A missing job, or one whose method does not match, yields Absentee, which
    /// ChildJobStatusAndId uses to skip a continuation. A Hangfire state name that is not a member
    /// of the enum, compared case-sensitively, yields Unknown.
    /// </summary>
    private BackgroundProcessStatus ParseStatus(JobData? jobData, string? methodName = null)
    {
        if (jobData == null || !this.IsMatchMethodName(methodName, jobData))
        {
            return BackgroundProcessStatus.Absentee;
        }

        if (!Enum.TryParse(jobData.State, out BackgroundProcessStatus status))
        {
            return BackgroundProcessStatus.Unknown;
        }

        return status;
    }

    private bool IsMatchMethodName(string? methodName, JobData jobData)
    {
        // A null method name matches any job, so plain status lookups never filter by method.
        return methodName == null || methodName == jobData.Job.Method.Name;
    }

    /// <summary>
    /// Преобразует в формат DTO.
    /// </summary>
    /// <param name="backgroundProcess">Модель.</param>
    /// <returns>DTO.</returns>
    private IBackgroundProcessDto Map(BackgroundProcess backgroundProcess, BackgroundProcessStatus backgroundProcessStatus = default, string? message = null)
    {
        // The enum's default value means "not supplied" and triggers a Hangfire lookup. Only the
        // status is taken from that lookup, so the message stays as passed in.
        backgroundProcessStatus = backgroundProcessStatus != default ? backgroundProcessStatus : this.GetStatusAndMessage(backgroundProcess).Status;

        // The process type chooses the parameter DTO type. AutoMapper maps from a tuple of the
        // entity and its (status, message) pair, and an unsupported type throws.
        return backgroundProcess.Type switch
        {
            BackgroundProcessType.ExportApplicationPdf => this._mapper.Map<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),

            BackgroundProcessType.ExportDashboardPdf => this._mapper.Map<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),

            BackgroundProcessType.ExportGraphPdf => this._mapper.Map<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),

            BackgroundProcessType.ExportApplicationData => this._mapper.Map<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>((backgroundProcess, (backgroundProcessStatus, message))),

            _ => throw new NotImplementedException(),
        };
    }

    /// <summary>
    /// Преобразует в формат DTO.
    /// </summary>
    /// <param name="backgroundProcesses">Модели.</param>
    /// <returns>DTOs.</returns>
    private IEnumerable<IBackgroundProcessDto> Map(IEnumerable<BackgroundProcess> backgroundProcesses)
    {
        // Processes are split into four type groups, each mapped with its derived status and
        // message. The output is ordered by group, not by input, and types outside the four are
        // dropped instead of throwing. The input is enumerated once per group.
        var exportPdfApplicationBackgroundProcessParametersDtos = this._mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>>(
            backgroundProcesses
                .Where(x => x.Type == BackgroundProcessType.ExportApplicationPdf)
                .Select(x => (x, this.GetStatusAndMessage(x))));

        var exportPdfDashboardBackgroundProcessParametersDtos = this._mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>>(
            backgroundProcesses
                .Where(x => x.Type == BackgroundProcessType.ExportDashboardPdf)
                .Select(x => (x, this.GetStatusAndMessage(x))));

        var exportPdfDashboardItemBackgroundProcessParametersDtos = this._mapper.Map<IEnumerable<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>>(
            backgroundProcesses
                .Where(x => x.Type == BackgroundProcessType.ExportGraphPdf)
                .Select(x => (x, this.GetStatusAndMessage(x))));

        var exportDataApplicationsBackgroundProcessParametersDtos = this._mapper.Map<IEnumerable<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>>(
            backgroundProcesses
                .Where(x => x.Type == BackgroundProcessType.ExportApplicationData)
                .Select(x => (x, this.GetStatusAndMessage(x))));

        var result = new List<IBackgroundProcessDto>();
        result.AddRange(exportPdfApplicationBackgroundProcessParametersDtos);
        result.AddRange(exportPdfDashboardBackgroundProcessParametersDtos);
        result.AddRange(exportPdfDashboardItemBackgroundProcessParametersDtos);
        result.AddRange(exportDataApplicationsBackgroundProcessParametersDtos);

        return result;
    }

    /// <summary>
    /// Получает дату в UTC.
    /// </summary>
    /// <param name="jobId">Id задачи фонового процесса</param>
    /// <returns>Дата завершения.</returns>
    private DateTime GetDateTimeLastStatusOrNow(string jobId)
    {
        // Returns the creation time of the first entry in the job's history. If Hangfire no longer
        // has the job, UTC now is used. An empty history list makes the indexer throw.
        var jobDetails = this._backgroundJobStorageConnectionKeeper.GetMonitoringApi().JobDetails(jobId);

        var result = DateTime.UtcNow;
        if (jobDetails != null && jobDetails.History != null)
        {
            result = jobDetails.History[0].CreatedAt;
        }

        return result;
    }

    /// <summary>
    /// Проверяет подразумевает ли наличие архива.
    /// </summary>
    /// <param name="type">Тип Bp.</param>
    /// <returns>Да, если подразумевает исходные данные по типу BP.</returns>
    private static bool IsImpliesArtifacts(BackgroundProcessType type)
    {
        // True for all four export types, which are the same types that Map and the download
        // extension switch support. Any other type yields false, so no continuation is attached
        // and no files are deleted.
        var result = type switch
        {
            BackgroundProcessType.ExportApplicationPdf or
            BackgroundProcessType.ExportDashboardPdf or
            BackgroundProcessType.ExportGraphPdf or
            BackgroundProcessType.ExportApplicationData => true,

            _ => false,
        };

        return result;
    }
}
