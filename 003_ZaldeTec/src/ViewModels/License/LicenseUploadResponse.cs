/*
 * Pairs an integer total with a message; the constructor sets both, and both stay settable
 * afterwards.
 */
namespace ZaldeTec.ViewModels.License;

public sealed record LicenseUploadResponse
{
    public LicenseUploadResponse(int total, string message)
    {
        Total = total;
        Message = message;
    }

    public int Total { get; set; }

    public string Message { get; set; }
}
