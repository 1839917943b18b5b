using ZaldeTec.DTOs.ExportsDTOs;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// The caller receives the MemoryStream and is responsible for disposing it.
/// </summary>
public interface IPdfService
{
   /// <summary>
   /// Генерация PDF отчетов
   /// </summary>
   Task<MemoryStream> GeneratePdf(PdfGenerationRequest pdfGenerationRequest);
}
