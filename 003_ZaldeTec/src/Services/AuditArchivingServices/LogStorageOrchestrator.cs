using Hangfire;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Enums;
using ZaldeTec.Services.AuditArchivingServices.Interfaces;

namespace ZaldeTec.Services.AuditArchivingServices
{
    /// <summary>
    /// Orchestrator for passing registered use cases when executing long-running processes (Hangfire)
    /// </summary>
    public class LogStorageOrchestrator : ILogStorageOrchestrator
    {
        private readonly IEnumerable<ILogStorageUseCase> _useCases;
        private readonly ILogger<LogStorageOrchestrator> _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        public LogStorageOrchestrator(IEnumerable<ILogStorageUseCase> useCases, ILogger<LogStorageOrchestrator> logger)
        {
            _useCases = useCases;
            _logger = logger;
        }

        /// <summary>
        /// Executes the assigned use cases, passing the different types of log storages into the selected method by an argument
        /// </summary>
        /// <param name="cToken">The token to monitor cancellation requests</param>
        [DisableConcurrentExecution(86400)] // Block for executions that exceed one day
        public async Task ArchiveSecurityAuditRecordsAsync(CancellationToken cToken = default)
        {
            var taskToPerform = "Execution of overflow log cases.";
            var logInfo = string.Format("The background processing server sent a cancel signal. Information about the background work: {0}", taskToPerform);
            var logError = string.Format("Error occurred when {0}", taskToPerform);
            try
            {
                // Every use case runs for one storage type before the next type starts, in the
                // order the use cases were registered. The first exception stops all remaining
                // types and use cases.
                foreach (var logStorageType in Enum.GetValues<LogStorageType>())
                {
                    foreach (var useCase in _useCases)
                    {
                        // Checked before each call, so a cancel takes effect between use cases
                        // even if a use case does not observe the token.
                        cToken.ThrowIfCancellationRequested();
                        await useCase.ExecuteAsync(logStorageType, cToken);
                    }
                }
            }
            catch (OperationCanceledException) // The background process was canceled
            {
                _logger.LogInformation("{LogInfo}", logInfo);
                // Rethrown so Hangfire records the run as canceled or failed, not as succeeded.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{LogError}", logError);
                throw;
            }
        }
    }
}
