/*
 * Value record carrying the PDF paper format, orientation, an optional culture and optional custom
 * dimensions, defaulting to A4 landscape.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Generators;
using System.Globalization;

namespace ZaldeTec.ExportPDF.Options
{
    public record struct PdfGenerateOptions(
        PdfPaperFormat Format = PdfPaperFormat.A4, 
        PdfOrientation Orientation = PdfOrientation.Landscape,
        CultureInfo? CultureInfo = null,
        int? Width = null, int? Height = null) : IPdfGenerateOptions
    {
        /// <summary>
        /// Only the Custom format reads Width and Height, with 1920 and 1080 used when they are
        /// unset; every other format returns the fixed pair 1190, 1683.
        /// </summary>
        public (int Width, int Height) CustomSize => Format == PdfPaperFormat.Custom
                ? (Height ?? 1080, Width ?? 1920)
                : (1190, 1683);
    }
}
