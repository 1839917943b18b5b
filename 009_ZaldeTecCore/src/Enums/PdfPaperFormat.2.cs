/*
 * A4 is zero, while Custom is set apart at 99.
 */
namespace ZaldeTec.Core.Enums
{
    public enum PdfPaperFormat
    {
        A4,

        Custom = 99, // custom format
    }
}
