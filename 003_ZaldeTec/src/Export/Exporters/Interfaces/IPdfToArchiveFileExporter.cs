/*
 * Exports a resource described by the DTO and yields an operation result wrapping a single string.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;

namespace ZaldeTec.Export.Exporters.Interfaces;

public interface IPdfToArchiveFileExporter
{
    Task<IOperationResult<string>> ExportResourceAsync(PdfToArchiveFileExportDto pdfToArchiveFileExportDto,
        CancellationToken cToken = default);
}
