using ZaldeTec.Core.Enums;
using System.Globalization;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Core.Interfaces.Generators;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Интерфейс для работы с pdf файлом
/// </summary>
public interface IPdfService
{
    /// <summary>
    /// Генерация Pdf Файла
    /// </summary>
    Task<MemoryStream> GeneratePdfAsync(PdfGenerationRequest pdfGenerationRequest,
        CancellationToken cToken = default);

    /// <summary>
    /// Подготовка настроек экспорта
    /// </summary>
    IPdfGenerateOptions PreparePdfGenerateOptions(PdfExportOptionsDto exportOptionsDto);

    /// <summary>
    /// Подготовка настроек экспорта
    /// </summary>
    IPdfGenerateOptions PreparePdfGenerateOptions(
        PdfOrientation? orientation = PdfOrientation.Landscape,
        PdfPaperFormat? format = PdfPaperFormat.A4,
        int? width = null,
        int? height = null,
        CultureInfo? cultureInfo = null);
}
