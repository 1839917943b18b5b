using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Interfaces.Services.Exports;

/// <summary>
/// Выгрузка данных
/// </summary>
public interface IExportDataService<in T>
{
    /// <summary>
    /// Получение данных по идентификатору
    /// </summary>
    /// <param name="exportConfig">Конфигурация выгрузки данных</param>
    /// <param name="cToken">Токен отмены</param>
    /// <returns>Информация об выгружаемых данных и файл в бинарном представлении</returns>
    Task<IOperationResult<IExportContent>> ExportDataAsync(T exportConfig, CancellationToken cToken);
}
