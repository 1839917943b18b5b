/*
 * Writes zip archives to a configured artefacts folder under the content root and returns their
 * generated file names. Each public save method cleans the export name, builds a unique-ish zip
 * name, resolves and creates the target folder, then streams content into the archive. A build
 * puts the exported document in as one entry, then adds any listed image files read from the image
 * storage folder. On cancellation the zips already started are deleted; other failures come back
 * as error results.
 */
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.Services.Interfaces.Files;
using System.IO.Compression;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Options;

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

    public async Task<IOperationResult<string>> SaveArchiveAsync(
        ArchiveSavingOptionsDto archiveOption,
        CancellationToken cToken = default)
    {
        string? createdZip = null;
        try
        {
            // Every character in the prohibited-symbols constant becomes "_", so the name is
            // usable both as a zip entry and inside the hash input.
            var fileName = archiveOption.ExportContent.Info.Name.Replace(Constants.SPECIAL_SYMBOLS_PROHIBITED_IN_FILE_NAME_WINDOWS, "_");
            var fileHash = HashFileName(fileName);
            var path = GetFilePath(fileHash);
            // Recorded before building so a cancellation mid-write can still delete the partly
            // written file.
            createdZip = path;

            await BuildArchiveAsync(archiveOption, fileName, path, cToken);

            // The caller gets only the generated file name, not the full path; it is resolved
            // again against the artefacts folder.
            return OperationResult.Success<string>(fileHash);
        }
        catch (OperationCanceledException ex)
        {
            // Only cancellation deletes the file; the general catch below returns an error and
            // leaves any created zip in place.
            Rollback(createdZip);

            return new OperationResult<string>(StatusOperation.Aborted, ex, string.Empty);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<string>(ex);
        }
    }

    public async Task<IOperationResult<IEnumerable<string>>> SaveArchivesAsync(
        IEnumerable<ArchiveSavingOptionsDto> archiveOptions,
        CancellationToken cToken = default)
    {
        var createdZips = new List<string>();
        try
        {
            var hashes = new List<string>();
            foreach (var option in archiveOptions)
            {
                var fileName = option.ExportContent.Info.Name.Replace(Constants.SPECIAL_SYMBOLS_PROHIBITED_IN_FILE_NAME_WINDOWS, "_");
                var fileHash = HashFileName(fileName);
                var path = GetFilePath(fileHash);
                // The path is added before the build starts, so rollback also covers the archive
                // being written when cancellation hits.
                createdZips.Add(path);

                cToken.CheckCancellationRequest();

                await BuildArchiveAsync(option, fileName, path, cToken);

                // Hashes are collected in input order, one per archive finished.
                hashes.Add(fileHash);
            }

            return OperationResult.Success(hashes);
        }
        catch (OperationCanceledException ex)
        {
            foreach (var zip in createdZips)
            {
                Rollback(zip);
            }

            return new OperationResult<IEnumerable<string>>(StatusOperation.Aborted, ex);
        }
        catch (Exception ex)
        {
            return OperationResult.Error<IEnumerable<string>>(ex);
        }
    }

    private async Task BuildArchiveAsync(
        ArchiveSavingOptionsDto dto,
        string fileName,
        string zipPath,
        CancellationToken cToken = default)
    {
        await using var fileStream = File.Create(zipPath);
        // Disposal runs in reverse order, so the archive is finished and flushed before the file
        // stream closes.
        using var zipArchive = new ZipArchive(fileStream, ZipArchiveMode.Create);

        // This runs after the zip file already exists, so an unsupported content type leaves a
        // created file and reaches the caller's general error path.
        var contentType = DefineExtension(dto.ExportContent.FileContent.ContentType);
        var postfix = string.IsNullOrEmpty(dto.Postfix) ? string.Empty : $"_{dto.Postfix}";

        // For name "Report", postfix "Q1" and type "application/pdf" the entry is "Report_Q1.pdf";
        // with no postfix it is "Report.pdf".
        var contentZipEntry = zipArchive.CreateEntry($"{fileName}{postfix}.{contentType}");
        await using (var contentStream = new MemoryStream(dto.ExportContent.FileContent.Content))
        {
            await using (var zipStream = contentZipEntry.Open())
            {
                await contentStream.CopyToAsync(zipStream, cToken);
            }
        }

        if (dto.FilePaths?.Count() > 0)
        {
            foreach (var path in dto.FilePaths)
            {
                try
                {
                    // The entry keeps the relative path exactly as given, so folders in it become
                    // folders inside the zip.
                    var imageEntry = zipArchive.CreateEntry(path);

                    await using (var zipStream = imageEntry.Open())
                    {
                        var contentRootPath = _webHostEnvironment.ContentRootPath;
                        var base64 = await File.ReadAllBytesAsync(Path.Combine(Path.Combine(contentRootPath, _folderSettings.ImageStorage), path), cToken);
                        await zipStream.WriteAsync(base64, cToken);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is passed up so the caller can roll back; any other failure for
                    // one file just skips that file.
                    throw;
                }
                catch (Exception)
                {
                    continue;
                }
            }
        }
    }

    private void Rollback(string createdZip)
    {
        if (!string.IsNullOrEmpty(createdZip) && File.Exists(createdZip))
        {
            File.Delete(createdZip);
        }
    }

    private string DefineExtension(string contentType)
    {
        // Checks are substring matches in this order, so "text/csv" yields "csv" and the first
        // match wins.
        if (contentType.Contains("/pdf"))
        {
            return "pdf";
        }

        if (contentType.Contains("/csv"))
        {
            return "csv";
        }

        if (contentType.Contains("/xlsx"))
        {
            return "xlsx";
        }

        if (contentType.Contains("/txt"))
        {
            return "txt";
        }

        throw new NotSupportedException($"Content type '{contentType}' is not supported.");
    }

    private string HashFileName(string contentInfoName)
    {
        var endReportName = $"Archive_{contentInfoName}";
        return $"{endReportName.GetHashCode()}_{DateTime.Now.ToFileTime()}.zip";
    }

    private string GetFilePath(string fileName)
    {
        var baseFolder = Path.Combine(_webHostEnvironment.ContentRootPath, _folderSettings.BackgroundProcessArtefacts);

        // The folder is created on first use, so callers need not set it up beforehand.
        if (!Directory.Exists(baseFolder))
            Directory.CreateDirectory(baseFolder);

        var path = Path.Combine(baseFolder, fileName);

        return path;
    }
}
