using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Groups operations on the temp folder, the image storage folder and background-process artifacts;
/// most members take a bare fileName rather than a full path.
/// </summary>
public interface IFilesService
{
    /// <summary>
    /// The icon bytes come inside an operation result, so check its status before reading them.
    /// </summary>
    IOperationResult<byte[]> CheckFileIcon(string icon);
    void ClearTempFiles(CancellationToken cToken = default);
    void DeleteFileInTempFolder(string fileName);
    void DeleteFileInImagesStorageFolder(string fileName);
    Task<OperationResult<ApplicationsExportViewModel>> GetApplicationExportViewAsync(string fileName);
    string GetImageRelativeUriPath(string fileName);
    string GetTempFilePath(string fileName);
    string GetImageFilePath(string fileName);
    /// <summary>
    /// filePaths may be null and defaults to null.
    /// </summary>
    Task<byte[]> GetZip(ApplicationsExportViewModel applicationsExportView, List<string>? filePaths = null);
    void MoveFileToImageStorage(string fileName);
    /// <summary>
    /// The result carries a string; check the status before using it.
    /// </summary>
    Task<IOperationResult<string>> SaveFormFileToTempFolder(IFormFile formFile);
    Task SaveImagesFromExportAsync(string filePath, List<string> imageNames);
    IOperationResult<string> GetPhysicalPathOfBackgroundProcessArtifact(string fileName);

    /// <summary>
    /// Получить объект <see cref="DetailsDownloadableArchiveDto"/>, содержащий сведения о скачиваемом архиве
    /// для фоновго процесса. Если архива не существует, либо если отсутствуют запрашиваемые права доступа,
    /// то будет результат с ошибкой.
    /// </summary>
    /// <param name="fileName">Имя файла. Может содержать как расширение, так и не содержать.</param>
    /// <param name="searchedPostfix">Искомый постфикс (шаблон должен заканчиваться на 0).</param>
    IOperationResult<DetailsDownloadableArchiveDto> GetDetailsDownloadableArchive(string fileName, string searchedPostfix);

    /// <summary>
    /// Удалить артефакт фоновго процесса.
    /// </summary>
    /// <param name="fileName">Имя удаляемого файла. Может содержать как
    /// расширение, так и не содержать.</param>
    IOperationResult DeleteBackgroundProcessArtifact(string fileName);
}
