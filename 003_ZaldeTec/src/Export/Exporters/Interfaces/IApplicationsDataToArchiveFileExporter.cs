/*
 * Exports application data as the options DTO directs and returns an operation result wrapping a
 * sequence of strings; environmentDto defaults to null.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.ExportsDTOs;

namespace ZaldeTec.Export.Exporters.Interfaces;

public interface IApplicationsDataToArchiveFileExporter
{
    Task<IOperationResult<IEnumerable<string>>> ExportAsync(ApplicationsDataExportOptionsDto dto,
        ExportEnvironmentDto environmentDto = null,
        CancellationToken cToken = default);
}
