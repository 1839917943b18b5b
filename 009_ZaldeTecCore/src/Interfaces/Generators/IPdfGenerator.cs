/*
 * Three ways to build a PDF file: from a collection of page objects, from a single page, or from
 * URL strings with a caller-set maximum degree of parallelism. Each takes PDF options, a process
 * type and a cancellation token, and returns an operation result wrapping IFileContent.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Generators;

public interface IPdfGenerator
{
    Task<IOperationResult<IFileContent>> GetPdfByUrlsAsync(
        IReadOnlyCollection<PdfPageDto> pages, 
        IPdfGenerateOptions options, ProcessType processType, CancellationToken ctx);

    Task<IOperationResult<IFileContent>> GetPdfByUrlsParallelAsync(
        IEnumerable<string> list,
        IPdfGenerateOptions options,
        int maxDegreeOfParallelism, ProcessType processType, CancellationToken ctx);

    Task<IOperationResult<IFileContent>> GetPdfByUrlAsync(
        PdfPageDto page, IPdfGenerateOptions options, ProcessType processType, CancellationToken ctx);
}
