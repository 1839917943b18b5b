using System.Globalization;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Generators;

/// <summary>
/// CustomSize is a (Width, Height) tuple; implementers must use the same element names.
/// </summary>
public interface IPdfGenerateOptions
{
    PdfPaperFormat Format { get; }
    (int Width, int Height) CustomSize { get; }
    CultureInfo CultureInfo { get; }
    PdfOrientation Orientation { get; }
}
