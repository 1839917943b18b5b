/*
 * Declares file operations on temp and image storage folders: saving an uploaded IFormFile, moving
 * or deleting files, resolving paths, building a zip from an export view model and handling
 * background process artifacts.
 */
using Microsoft.AspNetCore.Http;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.Interfaces;

public interface IFilesService
{
   IOperationResult<byte[]> CheckFileIcon(string icon);

   void ClearTempFiles();

   void DeleteFileInTempFolder(string fileName);

   void DeleteFileInImagesStorageFolder(string fileName);

   Task<OperationResult<ApplicationsExportViewModel>> GetApplicationExportViewAsync(string fileName);

   string GetImageRelativeUriPath(string fileName);

   string GetTempFilePath(string fileName);

   string GetImageFilePath(string fileName);

   /// <summary>
   /// filePaths defaults to null, so callers may leave out the list of extra file paths.
   /// </summary>
   Task<byte[]> GetZip(ApplicationsExportViewModel applicationsExportView, List<string> filePaths = null);

   void MoveFileToImageStorage(string fileName);

   Task<string> SaveFormFileToTempFolder(IFormFile formFile);

   Task SaveImagesFromExport(string fileName, List<string> imageNames);

   IOperationResult<string> GetPhysicalPathOfBackgroundProcessArtifact(string fileName);
   IOperationResult<DetailsDownloadableArchiveDto> GetDetailsDownloadableArchive(string fileName, string searchedPostfix);
   IOperationResult DeleteBackgroundProcessArtifact(string fileName);
}
