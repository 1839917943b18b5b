/*
 * A4 is 0, and Custom sits apart at 99.
 */
namespace ZaldeTec.Core.Enums;

public enum PdfPaperFormat
{
    A4 = 0,
    Custom = 99,
}
