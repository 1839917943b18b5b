using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;

namespace ZaldeTec.Services.Interfaces.Files;

/// <summary>
/// Сервис для архивирования файлов по разным хранилищам.
/// </summary>
public interface IFilesArchiver
{
    /// <summary>
    /// Метод архивирует файл в архиве по опциям.
    /// </summary>
    /// <param name="archiveOption">Параметры, по которым нужно поместить файл в архив</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Полный путь к сохраненному архиву.</returns>
    Task<IOperationResult<string>> SaveArchiveAsync(ArchiveSavingOptionsDto archiveOption, CancellationToken cToken = default);


    /// <summary>
    /// Метод архивирует файл (-ы) в архиве по опциям.
    /// </summary>
    /// <param name="archiveOptions">Коллекция параметров, по которым нужно поместить файл (-ы) в архив</param>
    /// <param name="cToken">Токен отмены.</param>
    /// <returns>Полные пути к созданным архивам.</returns>
    Task<IOperationResult<IEnumerable<string>>> SaveArchivesAsync(
        IEnumerable<ArchiveSavingOptionsDto> archiveOptions, 
        CancellationToken cToken = default);
}
