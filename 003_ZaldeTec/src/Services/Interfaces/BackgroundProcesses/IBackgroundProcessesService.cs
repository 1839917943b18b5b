using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses;

/// <summary>
/// Сервис для управления фоновыми задачами.
/// </summary>
public interface IBackgroundProcessesService
{
    /// <summary>
    /// Метод получает страницу фоновых задач, связанных с текущим пользователем.
    /// </summary>
    /// <param name="request">Входные параметры.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Страница фоновых задач.</returns>
    Task<IOperationResult<PagedList<IBackgroundProcessDto>>> GetPageByCurrentUserAsync(
        BackgroundProcessPageRequest request,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод отдает непрочитанные фоновые задачи.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>непрочитанные фоновые задачи.</returns>
    Task<IOperationResult<IEnumerable<IBackgroundProcessDto>>> GetUnreadAsync(CancellationToken cToken = default);

    /// <summary>
    /// Метод отдает детали артефактов, доступных для скачивания (архивов) фоновой задачи по ее id.
    /// </summary>
    /// <param name="backgroundProcessId">Id фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Детали артефактов.</returns>
    Task<IOperationResult<IEnumerable<DetailsDownloadableArchiveDto>>> GetDetailsDownloadableArtefactsAsync(
        int backgroundProcessId,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод добавляет фоновую задачу в базу данных.
    /// </summary>
    /// <param name="jobId">Id фоновой задачи.</param>
    /// <param name="type">Тип фоновой задачи.</param>
    /// <param name="backgroundProcessParametersDto">Параметры фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Выполнение фоновой задачи.</returns>
    Task<IOperationResult<IBackgroundProcessDto>> CreateAsync(
        string jobId,
        BackgroundProcessType type,
        IBackgroundProcessParametersDto backgroundProcessParametersDto,
        CancellationToken cToken = default);

    /// <summary>
    /// Метод устанавливает дату завершения фоновой задачи.
    /// </summary>
    /// <param name="backgroundProcessId">Id фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Фоновая задача.</returns>
    Task<IOperationResult<IBackgroundProcessDto>> SetDateEndedAsync(int backgroundProcessId, CancellationToken cToken = default);

    /// <summary>
    /// Метод регистрирует дату завершения для неудавшихся фоновых задач.
    /// </summary>
    /// <param name="cToken">Токен отмены.</param>
    Task RegistrationDateForRangeOfFailedAsync(CancellationToken cToken = default);

    /// <summary>
    /// Метод регистрирует дату завершения для неудавшихся фоновых задач указанного пользователя.
    /// </summary>
    /// <param name="userId">Id пользователя.</param>
    /// <param name="cToken">Токен отмены.</param>
    Task RegistrationDateForFailed(string userId, CancellationToken cToken = default);

    /// <summary>
    /// Метод перезапускает фоновую задачу.
    /// </summary>
    /// <param name="backgroundProcessId">Id фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Фоновая задача.</returns>
    Task<IOperationResult<IBackgroundProcessDto>> RestartAsync(int backgroundProcessId, CancellationToken cToken = default);

    /// <summary>
    /// Метод отменяет фоновую задачу, если она еще не завершена.
    /// </summary>
    /// <param name="backgroundProcessId">Id фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Фоновая задача.</returns>
    Task<IOperationResult<IBackgroundProcessDto>> CancelAsync(int backgroundProcessId, CancellationToken cToken = default);

    /// <summary>
    /// Метод удаляет фоновую задачу.
    /// </summary>
    /// <param name="backgroundProcessId">Id фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Фоновая задача.</returns>
    Task<IOperationResult<IBackgroundProcessDto>> DeleteAsync(int backgroundProcessId, CancellationToken cToken = default);
}
