/*
 * Records the output of a finished Hangfire job as artefact rows. It reads the job's first
 * state-history entry through the monitoring API and requires that state to parse as Succeeded. It
 * then takes that entry's "Result" data string and splits it into paths according to the process
 * type. Each path is stored through the repository, linked to the given background process id.
 * Failures become exceptions that are logged and rethrown, so Hangfire's AutomaticRetry attribute
 * can rerun the job.
 */
using AutoMapper;
using Hangfire;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;
using ZaldeTec.Exceptions.BackgroundProcess;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;

namespace ZaldeTec.Services.BackgroundProcesses
{
    /// <inheritdoc cref="IBackgroundProcessArtefactsService"/>
    public class BackgroundProcessArtefactsService : IBackgroundProcessArtefactsService
    {
        /// <summary>
        /// Supplies the Hangfire monitoring API used to look up the job by id.
        /// </summary>
        private readonly IBackgrounJobStorageKeeper _backgroundJobStorageConnectionKeeper;
        private readonly IBackgroundProcessArtefactsRepository _repository;
        private readonly IMapper _mapper;
        private readonly IStringLocalizer<SharedResource> _localizer;
        private readonly ILogger<BackgroundProcessArtefactsService> _logger;

        public BackgroundProcessArtefactsService(IBackgrounJobStorageKeeper backgroundJobStorageConnectionKeeper,
                                                 IBackgroundProcessArtefactsRepository repository,
                                                 IMapper mapper,
                                                 IStringLocalizer<SharedResource> localizer,
                                                 ILogger<BackgroundProcessArtefactsService> logger)
        {
            _backgroundJobStorageConnectionKeeper = backgroundJobStorageConnectionKeeper;
            _repository = repository;
            _mapper = mapper;
            _localizer = localizer;
            _logger = logger;
        }

        ///<inheritdoc cref="IBackgroundProcessArtefactsService.AddAfterProcessAsync(string, int, BackgroundProcessType, CancellationToken)"/>
        [AutomaticRetry(Attempts = 5, DelaysInSeconds = new int[] { 0, 5, 10, 15, 20 })]
        public async Task<IEnumerable<BackgroundProcessArtefactDto>> AddAfterProcessAsync(string jobId,
                                                                                          int backgroundProcessId,
                                                                                          BackgroundProcessType type,
                                                                                          CancellationToken cToken = default)
        {
            // Rethrowing from every catch block lets Hangfire count a failed attempt. It then
            // retries up to five times, with delays of 0, 5, 10, 15 and 20 seconds.
            try
            {
                var createdArtefacts = new List<BackgroundProcessArtefactDto>();

                var monitoringApi = _backgroundJobStorageConnectionKeeper.GetMonitoringApi();

                var jobDetail = monitoringApi.JobDetails(jobId);

                if (jobDetail is null)
                    throw new JobIsNotExistException(_localizer["BackgroundProcess.JobIsNotExist"].ToString());

                // Fails both when the state name does not parse to a BackgroundProcessStatus and
                // when it parses to anything other than Succeeded. The handler below treats this
                // as the job being read before its parent finished.
                if (!Enum.TryParse(jobDetail.History[0]?.StateName, out BackgroundProcessStatus status) || status != BackgroundProcessStatus.Succeeded)
                    throw new NotCompleteSuccessfullyException(_localizer["BackgroundProcess.NotCompleteSuccessfully"].ToString());

                // This is the raw result text stored with the job state. ParsePathsArtefacts
                // strips its surrounding quotes.
                var pathsStringFromResult = jobDetail.History[0]?.Data?["Result"];

                if (pathsStringFromResult is null)
                    throw new ProcessResultDetailsNotFoundException(_localizer["BackgroundProcess.ProcessResultDetailsNotFound"].ToString());

                IEnumerable<string> pathsArtefacts = ParsePathsArtefacts(pathsStringFromResult, type);

                foreach (var path in pathsArtefacts)
                {
                    // Paths are saved one at a time, in order. The returned entity is kept so the
                    // DTO reflects what the repository created.
                    var result = await _repository.CreateAsync(new BackgroundProcessArtefact() { BackgroundProcessId = backgroundProcessId, Name = path }, cToken);

                    // The checks below are ordered. An Exception status rethrows the original
                    // error. A cancelled abort rethrows the cancellation so the outer handler logs
                    // it as information. Any other non-success status is wrapped with a localized
                    // message, keeping the inner exception when there is one.
                    if (result.Status != StatusOperation.Success)
                    {
                        if (result.Status == StatusOperation.Exception)
                            throw result.Exception;

                        if (result.Status == StatusOperation.Aborted && result.Exception is OperationCanceledException)
                            throw result.Exception;

                        if (result.Exception is not null)
                            throw new NotSuccessfulOperationException(_localizer["BackgroundProcess.NotSuccessfulOperation", result.Status], result.Exception);

                        throw new NotSuccessfulOperationException(_localizer["BackgroundProcess.NotSuccessfulOperation", result.Status]);
                    }

                    createdArtefacts.Add(_mapper.Map<BackgroundProcessArtefactDto>(result.Result));
                }

                return createdArtefacts;
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the server is expected, so it is logged at information level
                // rather than as an error.
                _logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {"Saving information about artifacts."}");

                throw;
            }
            catch (NotCompleteSuccessfullyException ex)
            {
                // Logged at information level because an early start is expected and a retry is
                // scheduled.
                _logger.LogInformation(ex, "Hangfire has yielded control to a child job too early. Hangfire is not yet able to provide the results of the parent job. The child task will be restarted if a restart is scheduled.");

                throw;
            }
            catch (NotSuccessfulOperationException ex)
            {
                _logger.LogInformation(ex, "Failed to complete process in background mode.");

                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including errors rethrown from the repository, is logged as
                // an error.
                _logger.LogError(ex, "Failed to complete process in background mode.");

                throw;
            }
        }

        /// <summary>
        /// For ExportApplicationData, the body is read as an array of quoted paths. For example,
        /// "[\"a.zip\",\"b.json\"]" trims to [\"a.zip\",\"b.json\"], loses its brackets, splits on
        /// commas, and yields a.zip and b.json. For every other type, the whole unquoted body is a
        /// single path.
        /// </summary>
        private IEnumerable<string> ParsePathsArtefacts(string body, BackgroundProcessType type)
        {
            var pathsList = new List<string>();

            var parsedBody = body.Trim('"');

            if (type == BackgroundProcessType.ExportApplicationData)
            {
                // An empty array "[]" splits into one empty string, which becomes an artefact with
                // an empty name.
                foreach (var item in parsedBody.TrimStart('[').TrimEnd(']').Split(',').ToList())
                {
                    pathsList.Add(item.Trim('"'));
                }
            }
            else
            {
                pathsList.Add(parsedBody);
            }

            return pathsList;
        }
    }
}
