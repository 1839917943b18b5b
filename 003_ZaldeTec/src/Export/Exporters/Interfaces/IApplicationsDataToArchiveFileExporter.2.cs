using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;

namespace ZaldeTec.Export.Exporters.Interfaces;

/// <summary>
/// Интерфейс экспорта данных приложения в архив на диск.
/// </summary>
public interface IApplicationsDataToArchiveFileExporter
{
    /// <summary>
    /// Экспорт data из приложения в архив на диск.
    /// </summary>
    /// <param name="dto">Dto</param>
    /// <param name="cToken">Токен отмены</param>
    Task<IOperationResult<IEnumerable<string>>> ExportAsync(ApplicationsDataExportOptionsDto dto, ExportEnvironmentDto? environmentDto = null, CancellationToken cToken = default);
}
