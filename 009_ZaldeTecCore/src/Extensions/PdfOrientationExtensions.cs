using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Extensions;

public static class PdfOrientationExtensions
{
    /// <summary>
    /// Преобразование enum в строку для фронтенда
    /// </summary>
    public static string ToFrontendString(this PdfOrientation orientation)
    {
        // Any value other than Portrait, including undefined enum values, maps to "landscape".
        return orientation == PdfOrientation.Portrait ? "portrait" : "landscape";
    }

    /// <summary>
    /// Преобразование строки в enum (для бэкенда)
    /// </summary>
    public static PdfOrientation FromString(string? value)
    {
        // Matching ignores case. Null, empty or unrecognized text falls back to Landscape.
        return value?.ToLowerInvariant() == "portrait" 
            ? PdfOrientation.Portrait 
            : PdfOrientation.Landscape;
    }
}
