/*
 * Records an archive path and an optional name of an included file.
 */
namespace ZaldeTec.DTOs.FilesDTOs
{
    public record DetailsDownloadableArchiveDto(string Path, string? IncludedFileName);
}
