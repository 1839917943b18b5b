/*
 * PDF generation from URLs. IPdfGenerateOptions gives the paper format, a custom (Width, Height)
 * size, the orientation and the culture. IPdfGenerator renders one URL, a list in sequence, or a
 * list with a given maximum degree of parallelism; each call takes a ProcessType and a
 * cancellation token and returns an IOperationResult wrapping the generated IFileContent.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Generators;

public interface IPdfGenerateOptions
{
    public PdfPaperFormat Format { get; }
    /// <summary>
    /// Named tuple, so callers read CustomSize.Width and CustomSize.Height rather than Item1 and
    /// Item2.
    /// </summary>
    public (int Width, int Height) CustomSize { get; }
    public PdfOrientation Orientation { get; }
    public System.Globalization.CultureInfo CultureInfo { get; }
}

public interface IPdfGenerator
{
    Task<IOperationResult<IFileContent>> GetPdfByUrlsAsync(
        IEnumerable<string> list,
        IPdfGenerateOptions options,
        ProcessType processType,
        CancellationToken ctx);
    
    /// <summary>
    /// Same inputs as GetPdfByUrlsAsync, plus maxDegreeOfParallelism to cap how many URLs are
    /// processed at once.
    /// </summary>
    Task<IOperationResult<IFileContent>> GetPdfByUrlsParallelAsync(IEnumerable<string> list,
        IPdfGenerateOptions options,
        int maxDegreeOfParallelism,
        ProcessType processType,
        CancellationToken ctx
    );

    Task<IOperationResult<IFileContent>> GetPdfByUrlAsync(
        string url,
        IPdfGenerateOptions options,
        ProcessType processType,
        CancellationToken ctx);
}
