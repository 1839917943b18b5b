/*
 * Writes a zip archive into the configured artefacts folder from an export payload plus optional
 * image files, and returns the generated archive file name. SaveArchiveAsync cleans the export
 * name, derives a zip name with HashFileName and places it with GetFilePath. It then writes the
 * main content as one entry, using an extension from DefineExtension, and adds each listed image
 * that resolves inside the image storage folder. A failure in a main step becomes an error result,
 * while a failure on one image is swallowed so the remaining images are still added.
 */
using System.IO.Compression;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Services.Interfaces.Files;

namespace ZaldeTec.Services.Files;

public class FilesArchiver : IFilesArchiver
{
    private readonly IWebHostEnvironment _webHostEnvironment;
    private readonly FoldersSettings _folderSettings;

    public FilesArchiver(
        IWebHostEnvironment webHostEnvironment,
        IOptions<FoldersSettings> folderSettings)
    {
        _webHostEnvironment = webHostEnvironment;
        _folderSettings = folderSettings.Value;
    }
    
    public async Task<IOperationResult<string>> SaveArchiveAsync(ArchiveSavingOptionsDto dto)
    {
        try
        {
            await using var contentStream = new MemoryStream(dto.ExportContent.FileContent.Content);
            // The cleaned name feeds both the zip file name hash and the name of the main entry
            // inside the archive.
            var name = dto.ExportContent.Info.Name.Replace(Constants.SPECIAL_SYMBOLS_PROHIBITED_IN_FILE_NAME_WINDOWS, "_");
            var fileName = HashFileName(name);
            var filePath = GetFilePath(fileName);

            await using var outStream = File.Create(filePath);
            using var archive = new ZipArchive(outStream, ZipArchiveMode.Create);
            // Runs after the zip file is created, so an unsupported content type throws here and
            // the outer catch turns it into an error result.
            var extension = DefineExtension(dto.ExportContent.FileContent.ContentType);
            var postfix = string.IsNullOrEmpty(dto.Postfix) ? string.Empty : $"_{dto.Postfix}";

            await using (var entryStream = archive.CreateEntry($"{name}{postfix}.{extension}").Open())
            {
                contentStream.CopyTo(entryStream);
            }

            if (dto.FilePaths is not null && dto.FilePaths.Count() > 0)
            {
                foreach (var image in dto.FilePaths)
                {
                    try
                    {
                        var imageStorage = Path.GetFullPath(
                            Path.Combine(_webHostEnvironment.ContentRootPath, _folderSettings.ImageStorage));
                        // With a root of "/app/images" and no trailing separator,
                        // "/app/images2/a.png" would pass the prefix check below.
                        var imageStorageRoot = Path.EndsInDirectorySeparator(imageStorage)
                            ? imageStorage
                            : imageStorage + Path.DirectorySeparatorChar;
                        // A relative path such as "../x.txt" resolves outside the root and is
                        // skipped.
                        var imagePath = Path.GetFullPath(Path.Combine(imageStorage, image));
                        if (!imagePath.StartsWith(imageStorageRoot, StringComparison.Ordinal))
                            continue;

                        var imageEntry = archive.CreateEntry(image);
                        await using var imageEntryStream = imageEntry.Open();

                        var bytes = await File.ReadAllBytesAsync(imagePath);
                        await imageEntryStream.WriteAsync(bytes);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            return OperationResult.Success(fileName);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<string>(ex);
        }
    }

    /// <summary>
    /// The first substring match wins, so "application/pdf" gives "pdf".
    /// </summary>
    private string DefineExtension(string contentType) => contentType switch
    {
        var ct when ct.Contains("/pdf") => "pdf",
        var ct when ct.Contains("/csv") => "csv",
        var ct when ct.Contains("/xlsx") => "xlsx",
        var ct when ct.Contains("/txt") => "txt",
        _ => throw new NotSupportedException(),
    };

    private string HashFileName(string contentInfoName)
    {
        string hashingString = $"Archive_{contentInfoName}";
        // String hash codes are randomized per process in .NET Core, so the same name yields
        // different numbers across restarts, and the file-time suffix separates repeated calls.
        return $"{hashingString.GetHashCode()}_{DateTime.Now.ToFileTime()}.zip";
    }

    private string GetFilePath(string fileName)
    {
        string backgroundProcessArtefacts = Path.Combine(
            _webHostEnvironment.ContentRootPath,
            _folderSettings.BackgroundProcessArtefacts);

        if (!Directory.Exists(backgroundProcessArtefacts))
            Directory.CreateDirectory(backgroundProcessArtefacts);

        return Path.Combine(backgroundProcessArtefacts, fileName);
    }
}
