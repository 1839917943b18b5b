namespace ZaldeTec.Export.Packages;

/// <summary>
/// Пакет excel документа
/// </summary>
public interface IExcelPackage : IPackage
{
    /// <summary>
    /// Получить форматированное значение ячеки
    /// </summary>
    /// <param name="row">Row(1-based)</param>
    /// <param name="column">Column(1-based)</param>
    /// <returns>Форматированное значение ячейки</returns>
    string GetFormattedValue(int row, int column);
}
