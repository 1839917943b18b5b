namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// When the flag is true, Content holds a truncated table rather than every row.
/// </summary>
public interface ITableFormatExportContent : IExportContent
{
    /// <summary>
    /// Флаг, что экспорт данных завершился досрочно из-за того, что превысил ограничение на число строк в выгрузке.
    /// </summary>
    bool IsDataRowsExportLimitReached { get; }
}
