namespace ZaldeTec.Export.Packages;

/// <summary>
///  Пакет документов
/// </summary>
public interface IPackage
{
    /// <summary>
    /// Преобразовать документы в массив байт.
    /// </summary>
    /// <returns>Массив байт</returns>
    byte[] ToByteArray();

    /// <summary>
    /// Число строк в документе
    /// </summary>
    int RowsCount { get; }

    /// <summary>
    /// Число колонок в документе
    /// </summary>
    int ColumnsCount { get; }

    /// <summary>
    /// Получить значение ячейки
    /// </summary>
    /// <param name="row">Row (1-based)</param>
    /// <param name="column">Column (1-based)</param>
    string GetValue(int row, int column);
}
