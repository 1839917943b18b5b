/*
 * Declares the lifecycle of background processes for the current user. This covers creating a
 * record for a job id, marking its end, restarting, cancelling and deleting it. It also covers
 * reading pages, unread entries and downloadable artefacts. Most members return an operation
 * result, so callers receive failures as values.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses;

public interface IBackgroundProcessesService
{
    Task<IOperationResult<PagedList<IBackgroundProcessDto>>> GetPageByCurrentUserAsync(
        BackgroundProcessPageRequest request,
        CancellationToken cToken = default);
    
    Task<IOperationResult<IEnumerable<IBackgroundProcessDto>>> GetUnreadAsync(
        CancellationToken cToken = default);
    
    Task<IOperationResult<IEnumerable<DetailsDownloadableArchiveDto>>> GetDetailsDownloadableArtefactsAsync(
        int backgroundProcessId,
        CancellationToken cToken = default);

    /// <summary>
    /// The parameters DTO is nullable, so a process can be created without parameters; the job id
    /// string ties the record to its job.
    /// </summary>
    Task<IOperationResult<IBackgroundProcessDto>> CreateAsync(
        string jobId, 
        BackgroundProcessType type,
        IBackgroundProcessParametersDto? backgroundProcessParametersDto,
        CancellationToken cToken = default);

    Task<IOperationResult<IBackgroundProcessDto>> SetDateEndedAsync(
        int backgroundProcessId,
        CancellationToken cToken = default);
    
    /// <summary>
    /// Neither RegistrationDateForFailed overload returns an operation result, so callers get no
    /// success value back.
    /// </summary>
    Task RegistrationDateForFailed(
        CancellationToken cToken = default);
    
    /// <summary>
    /// Same registration as the overload above, with a user id added.
    /// </summary>
    Task RegistrationDateForFailed(string userId,CancellationToken cToken = default);

    Task<IOperationResult<IBackgroundProcessDto>> RestartAsync(
        int backgroundProcessId, 
        CancellationToken cToken = default);

    Task<IOperationResult<IBackgroundProcessDto>> CancelAsync(
        int backgroundProcessId, 
        CancellationToken cToken = default);

    Task<IOperationResult<IBackgroundProcessDto>> DeleteAsync(
        int backgroundProcessId,
        CancellationToken cToken = default);
}
