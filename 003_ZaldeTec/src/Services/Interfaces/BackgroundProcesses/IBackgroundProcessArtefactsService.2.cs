/*
 * Adds artefacts for a background process after it runs and returns them as DTOs. The process is
 * identified by both a job id string and a numeric process id, together with its process type.
 */
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.Models.Enums.BackgroundProcess;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses;

public interface IBackgroundProcessArtefactsService
{

    Task<IEnumerable<BackgroundProcessArtefactDto>> AddAfterProcessAsync(
        string jobId,
        int backgroundProcessId,
        BackgroundProcessType type,
        CancellationToken cToken = default);
}
