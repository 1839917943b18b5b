using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.ExportsDTOs
{
    /// <summary>
    /// Request to export one resource (application, dashboard or dashboard item) to a PDF archive.
    /// </summary>
    public sealed record PdfToArchiveFileExportDto(
        int ResourceId,
        ResourceType ResourceType,
        ResponseContextDto Context,
        PdfExportOptionsDto ExportOptions);
}
