using System.Globalization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Generators;

/// <summary>
/// CustomSize is an unnamed (int, int) tuple, so callers must agree on the order of its elements.
/// </summary>
public interface IPdfGenerateOptions
{
    PdfPaperFormat Format { get; }
    (int, int) CustomSize { get; }
    CultureInfo CultureInfo { get; }
    PdfOrientation Orientation { get; }
}
