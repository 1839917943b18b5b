/*
 * Exports data from a T config into table-format content, which flags a row-limit cutoff.
 */
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services.Exports;

public interface IExportDataService<in T>
{
    Task<IOperationResult<ITableFormatExportContent>> ExportDataAsync(
        T exportConfig,
        CancellationToken cToken);
}
