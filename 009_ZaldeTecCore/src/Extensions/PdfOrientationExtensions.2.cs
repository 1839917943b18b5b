/*
 * Maps PdfOrientation to and from lowercase text; anything other than Portrait, including null or
 * unknown text, becomes landscape.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Extensions;

public static class PdfOrientationExtensions
{
    public static string ToFrontendString(this PdfOrientation orientation)
    {
        return orientation == PdfOrientation.Portrait ? "portrait" : "landscape";
    }

    public static PdfOrientation FromString(string? value)
    {
        return value?.ToLowerInvariant() == "portrait" ? PdfOrientation.Portrait : PdfOrientation.Landscape;
    }
}
