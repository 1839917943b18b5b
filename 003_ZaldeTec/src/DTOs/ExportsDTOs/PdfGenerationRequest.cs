using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.DTOs.ExportsDTOs
{
    /// <summary>
    /// What to render as a PDF: the resource (by type and id), the base address (scheme, host) the
    /// browser opens it at, the user whose access the rendering uses, and the export options.
    /// </summary>
    public sealed record PdfGenerationRequest(
        ResourceType ResourceType,
        int ResourceId,
        (string Scheme, string Host) BaseUrl,
        string UserId,
        PdfExportOptionsDto ExportOptions);
}
