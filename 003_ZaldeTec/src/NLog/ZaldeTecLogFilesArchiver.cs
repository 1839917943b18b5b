/*
 * Moves log files older than a given number of days into one timestamped zip archive in a
 * subfolder of the logs directory, then deletes the originals. ArchiveAsync validates its
 * arguments, picks files by UTC creation time and writes one entry per file. If writing fails, the
 * catch block attempts to delete the archive file. Source files are deleted only after the archive
 * has been written and disposed. Cancellation is logged as information, other errors are logged as
 * errors, and both are rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace ZaldeTec.NLog;

public sealed class ZaldeTecLogFilesArchiver
{
   private readonly ILogger<ZaldeTecLogFilesArchiver> _logger;
   
   public ZaldeTecLogFilesArchiver(ILogger<ZaldeTecLogFilesArchiver> logger)
   {
      _logger = logger;
   }

   /// <summary>
   /// logsDirectoryPath must be absolute and maxAgeLogFileInDays at least 1. The archive folder is
   /// combined with the logs directory.
   /// </summary>
   public async Task ArchiveAsync(string logsDirectoryPath, string archivesDirectoryRelativePath , int maxAgeLogFileInDays, CancellationToken cToken = default)
   {
      try
      {
         cToken.ThrowIfCancellationRequested();

         ArgumentException.ThrowIfNullOrEmpty(logsDirectoryPath);
         ArgumentException.ThrowIfNullOrEmpty(archivesDirectoryRelativePath);
         if (!Path.IsPathFullyQualified(logsDirectoryPath))
         {
            throw new ArgumentException("The path is not absolute", nameof(logsDirectoryPath));
         }
         if (maxAgeLogFileInDays <= 0)
         {
            throw new ArgumentException("The lifetime cannot be equal to a negative number or zero.", nameof(maxAgeLogFileInDays));
         }

         var directory = new DirectoryInfo(logsDirectoryPath);
         // With maxAgeLogFileInDays = 7, files created more than seven days before now are
         // selected.
         DateTime comparedTime = DateTime.UtcNow.AddDays(-maxAgeLogFileInDays);
         // EnumerateFiles lists only the top level, so earlier archives in the subfolder are
         // skipped. ToArray fixes the list, so the same files are zipped and later deleted.
         IEnumerable<FileInfo> filesToArchive = directory
            .EnumerateFiles()
            .Where(x => x.CreationTimeUtc < comparedTime)
            .ToArray();

         if (filesToArchive.Any())
         {
            cToken.ThrowIfCancellationRequested();

            string archivesFolderPath = Path.Combine(directory.FullName, archivesDirectoryRelativePath);
            Directory.CreateDirectory(archivesFolderPath);
            // The name uses local time to the second. File.Create overwrites an existing archive
            // with the same name.
            string archiveFileName = $"archived-logs{DateTime.Now:dd-MM-yyyyHH-mm-ss}.zip";
            string archivePath = Path.Combine(archivesFolderPath, archiveFileName);

            ZipArchive? zipArchive = null;
            FileStream? zipToOpen = null;
            try
            {
               zipToOpen = File.Create(archivePath);
               // leaveOpen keeps the file stream alive, so the finally block can dispose it
               // separately.
               zipArchive = new ZipArchive(zipToOpen, ZipArchiveMode.Create, leaveOpen: true);

               foreach (FileInfo fileToArchive in filesToArchive)
               {
                  cToken.ThrowIfCancellationRequested();

                  string fileNameWithExtension = fileToArchive.Name;
                  ZipArchiveEntry fileInArchive = zipArchive.CreateEntry(fileNameWithExtension);
                  // Both streams are disposed at the end of each iteration. Create mode allows
                  // only one open entry at a time.
                  await using FileStream inputStream = File.OpenRead(fileToArchive.FullName);
                  await using Stream outputStream = fileInArchive.Open();

                  await inputStream.CopyToAsync(outputStream, cToken);
               }
               await zipToOpen.FlushAsync(cToken);
            }
            catch
            {
               if (File.Exists(archivePath))
               {
                  File.Delete(archivePath);
               }

               throw;
            }
            finally
            {
               // Disposing the archive writes the zip central directory into the still-open
               // stream, so this must run before the stream is disposed.
               zipArchive?.Dispose();

               if (zipToOpen != null)
               {
                  await zipToOpen.DisposeAsync();
               }
            }

            // This runs only if every entry was written without an exception.
            foreach (FileInfo fileToArchive in filesToArchive)
            {
               fileToArchive.Delete();
            }
         }
      }
      catch (OperationCanceledException)
      {
         _logger.LogInformation("{LogInfo}", $"The background processing server sent a cancel signal. Information about the background work: {$"{nameof(ArchiveAsync)}. {nameof(logsDirectoryPath)}: {logsDirectoryPath}; {nameof(archivesDirectoryRelativePath)}: {archivesDirectoryRelativePath}; {nameof(maxAgeLogFileInDays)}: {maxAgeLogFileInDays}"}");
         throw;
      }
      catch (Exception e)
      {
         _logger.LogError(e, "Error when archiving logs."); 
         throw;
      }
   }
}
