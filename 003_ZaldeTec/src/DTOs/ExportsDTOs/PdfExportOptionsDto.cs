/*
 * Optional PDF export settings: Width and Height default to null, orientation to Portrait, format
 * to A4, and CultureInfo to null.
 */
using ZaldeTec.Core.Enums;
using System.Globalization;

namespace ZaldeTec.DTOs.ExportsDTOs
{
    public sealed record PdfExportOptionsDto(
        int? Width = default,
        int? Height = default,
        PdfOrientation Orientation = PdfOrientation.Portrait,
        PdfPaperFormat Format = PdfPaperFormat.A4,
        CultureInfo? CultureInfo = default);
}
