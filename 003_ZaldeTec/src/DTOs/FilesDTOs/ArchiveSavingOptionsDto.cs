/*
 * Archive saving options: required export content, with optional postfix and file paths.
 */
using ZaldeTec.Core.Interfaces.FileContents;

namespace ZaldeTec.DTOs.FilesDTOs
{
    public record ArchiveSavingOptionsDto(IExportContent ExportContent, string? Postfix = default, IEnumerable<string>? FilePaths = default);
}
