using ZaldeTec.Core.Interfaces.Request;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;

namespace ZaldeTec.Export.Exporters.Interfaces;

/// <summary>
/// Интерфейс экспорта ресурса приложения в архив на диск в формате pdf.
/// </summary>
public interface IPdfToArchiveFileExporter
{
    /// <summary>
    /// Экспорт ресурса приложения в архив на диск в формате pdf.
    /// </summary>
    /// <param name="pdfToArchiveFileExportDto">Dto</param>
    /// <param name="cToken">Токен отмены</param>
    Task<IOperationResult<string>> ExportResourceAsync(PdfToArchiveFileExportDto pdfToArchiveFileExportDto, CancellationToken cToken = default);
}
