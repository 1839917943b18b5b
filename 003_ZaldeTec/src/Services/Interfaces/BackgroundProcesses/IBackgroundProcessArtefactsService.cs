using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;

namespace ZaldeTec.Services.Interfaces.BackgroundProcesses;

/// <summary>
/// Сервис для работы с артефактами фоновых задач.
/// </summary>
public interface IBackgroundProcessArtefactsService
{
    /// <summary>
    /// Метод, который добавляет пост-обработку фоновых задач.
    /// </summary>
    /// <param name="jobId">Id фоновой задачи.</param>
    /// <param name="backgroundProcessId">Id фоновой процесса.</param>
    /// <param name="type">Тип фоновой задачи.</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Артефакты фоновой задачи.</returns>
    Task<IEnumerable<BackgroundProcessArtefactDto>> AddAfterProcessAsync(
        string jobId,
        int backgroundProcessId,
        BackgroundProcessType type,
        CancellationToken cToken = default);
}
