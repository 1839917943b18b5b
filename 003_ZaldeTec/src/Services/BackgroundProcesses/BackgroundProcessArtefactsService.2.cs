/*
 * Records the output files of a finished Hangfire background job as artefact rows for a background
 * process. AddAfterProcessAsync reads the job's state history through the storage keeper's
 * monitoring API and requires the first history entry to be in the Succeeded state. It then takes
 * the serialized "Result" value from that entry, which ParsePathsArtefacts splits into one or more
 * paths depending on the process type. Each path is saved through the repository, and the saved
 * entity is mapped to a DTO. Every failure is logged and rethrown so that Hangfire's
 * AutomaticRetry can run the method again.
 */
using AutoMapper;
using Hangfire;
using Hangfire.Storage.Monitoring;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Exceptions.BackgroundProcess;
using ZaldeTec.Exceptions.Concrete.OperationExceptions;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.Repositories.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses;
using ZaldeTec.Services.Interfaces.BackgroundProcesses.Keepers;

namespace ZaldeTec.Services.BackgroundProcesses;

/// <inheritdoc />
public class BackgroundProcessArtefactsService : IBackgroundProcessArtefactsService
{
    #region Private Fields

    /// <summary>
    /// Supplies the Hangfire monitoring API that reads the finished job's state history.
    /// </summary>
    private readonly IBackgrounJobStorageKeeper _backgroundJobStorageConnectionKeeper;
    private readonly IBackgroundProcessArtefactsRepository _repository;
    private readonly IMapper _mapper;
    private readonly IStringLocalizer<BackgroundProcess> _localizer;
    private readonly ILogger<BackgroundProcessArtefactsService> _logger;

    #endregion

    #region Ctor

    public BackgroundProcessArtefactsService(IBackgrounJobStorageKeeper backgroundJobStorageConnectionKeeper,
        IBackgroundProcessArtefactsRepository repository,
        IMapper mapper,
        IStringLocalizer<BackgroundProcess> localizer,
        ILogger<BackgroundProcessArtefactsService> logger)
    {
        _backgroundJobStorageConnectionKeeper = backgroundJobStorageConnectionKeeper;
        _repository = repository;
        _mapper = mapper;
        _localizer = localizer;
        _logger = logger;
    }

    #endregion

    #region Implementation of IBackgroundProcessArtefactsService

    /// <inheritdoc />
    [AutomaticRetry(Attempts = 5, DelaysInSeconds = new[] { 0, 5, 10, 15, 20 })]
    public async Task<IEnumerable<BackgroundProcessArtefactDto>> AddAfterProcessAsync(string jobId, int backgroundProcessId,
        BackgroundProcessType type, CancellationToken cToken = new())
    {
        // All exceptions are logged and rethrown rather than swallowed, so AutomaticRetry re-runs
        // the whole method up to five times with delays of 0, 5, 10, 15 and 20 seconds.
        try
        {
            var backgroundProcessArtefactsDtos = new List<BackgroundProcessArtefactDto>();

            JobDetailsDto jobDetailsDto = _backgroundJobStorageConnectionKeeper.GetMonitoringApi().JobDetails(jobId);

            // A missing job is reported as JobIsNotExistException, which falls through to the
            // general catch and is logged as an error.
            if (jobDetailsDto is null)
                throw new JobIsNotExistException(_localizer["JobIsNotExist"].ToString());
            
            // Only the first history entry is checked. A null entry gives TryParse a null state
            // name, so TryParse returns false. Any state name other than Succeeded also fails the
            // check.
            bool successfulCompleted = Enum.TryParse(jobDetailsDto.History[0]?.StateName,
                out BackgroundProcessStatus backgroundProcessStatus);
            
            if (!successfulCompleted || backgroundProcessStatus != BackgroundProcessStatus.Succeeded)
                throw new NotCompleteSuccessfullyException(_localizer["NotCompleteSuccessfully"].ToString());

            const string keyResult = "Result";
            // The job's return value is read as a serialized string under the "Result" key. A null
            // entry, null data or null value ends in ProcessResultDetailsNotFoundException below.
            var pathsArtefactsJson = jobDetailsDto.History[0]?.Data?[keyResult];

            if (pathsArtefactsJson is null)
                throw new ProcessResultDetailsNotFoundException(_localizer["ProcessResultDetailsNotFound"].ToString());
            
            IEnumerable<string> pathArtefacts = ParsePathsArtefacts(pathsArtefactsJson, type);

            // One artefact row is created per path, in order. Rows saved before a failure are not
            // removed here, so a retried run starts again from the first path.
            foreach (string pathArtefact in pathArtefacts)
            {
                var artefact = new BackgroundProcessArtefact
                {
                    BackgroundProcessId = backgroundProcessId,
                    Name = pathArtefact,
                };
                IOperationResult<BackgroundProcessArtefact> operationResult = await _repository.CreateAsync(artefact, cToken);

                if (operationResult.Status != StatusOperation.Success)
                    switch (operationResult.Status)
                    {
                        // Database failures rethrow the repository's own exception, so they reach
                        // the general catch and are logged as errors.
                        case StatusOperation.SqlException:
                            throw operationResult.Exception;
                        default:
                            // Every other non-success status is wrapped with the status inserted
                            // into the localized message, and the repository exception is kept as
                            // the inner exception when there is one.
                            throw operationResult.Exception is null
                                ? new NotSuccessfulOperationException(_localizer["NotSuccessfulOperation", operationResult.Status])
                                : new NotSuccessfulOperationException(_localizer["NotSuccessfulOperation", operationResult.Status], operationResult.Exception);
                    }

                backgroundProcessArtefactsDtos.Add(_mapper.Map<BackgroundProcessArtefactDto>(operationResult.Result));
            }

            return backgroundProcessArtefactsDtos;
        }
        catch (NotCompleteSuccessfullyException ex)
        {
            // The job is not yet Succeeded, which is expected while waiting for the parent job, so
            // this is logged at information level before the retry.
            _logger.LogInformation(ex, "Hangfire has yielded control to a child job too early." +
                                       " Hangfire is not yet able to provide the results of the parent job." +
                                       " The child task will be restarted if a restart is scheduled.");
            throw;
        }
        catch (NotSuccessfulOperationException ex)
        {
            _logger.LogInformation(ex, "Failed to complete process in background mode.");
            throw;
        }
        catch (Exception ex)
        {
            // Covers a missing job, a missing result, database errors and parse problems, all of
            // which are logged as errors.
            _logger.LogError(ex, "Failed to complete process in background mode.");
            throw;
        }
    }

    #endregion
    
    #region Private methods

    /// <summary>
    /// Turns the raw "Result" string into paths. Only ExportApplicationData results are treated as
    /// a list; every other type yields exactly one path.
    /// </summary>
    private IEnumerable<string> ParsePathsArtefacts(string body, BackgroundProcessType type)
    {
        var pathArtefacts = new List<string>();

        const char charForTrim = '"';
        // Strips outer quotes from the whole value. For a value beginning with '[' nothing is
        // removed here.
        var pathsArtefactsStr = body.Trim(charForTrim);

        switch (type)
        {
            // Worked example: ["a.csv","b.csv"] loses its brackets, splits into "a.csv" and
            // "b.csv", and each part loses its quotes, giving a.csv and b.csv.
            case BackgroundProcessType.ExportApplicationData:
            {
                const char startCharBearingSquareBrackets = '[';
                const char endCharBearingSquareBrackets = ']';

                var pathsArtefactsStrParsedSquareBrackets = pathsArtefactsStr
                    .TrimStart(startCharBearingSquareBrackets)
                    .TrimEnd(endCharBearingSquareBrackets);
            
                const char delimiter = ',';
            
                // The split happens at every comma, so a comma inside a path yields two entries.
                // An empty list "[]" yields one empty string.
                var pathsArtefactsArrayStr = pathsArtefactsStrParsedSquareBrackets.Split(delimiter);

                foreach (var pathArtefactStr in pathsArtefactsArrayStr.ToList())
                {
                    pathArtefacts.Add(pathArtefactStr.Trim(charForTrim));
                }
                break;
            }
            default:
            {
                // Example: "out/x.zip" with its outer quotes trimmed becomes the single path
                // out/x.zip.
                pathArtefacts.Add(pathsArtefactsStr);
                break;
            }
        }

        return pathArtefacts;
    }
    
    #endregion
}
