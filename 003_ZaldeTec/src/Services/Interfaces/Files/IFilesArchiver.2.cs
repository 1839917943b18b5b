/*
 * Saves an archive described by an options DTO and returns a string operation result.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.FilesDTOs;

namespace ZaldeTec.Services.Interfaces.Files;

public interface IFilesArchiver
{
    Task<IOperationResult<string>> SaveArchiveAsync(ArchiveSavingOptionsDto dto);
}
