namespace ZaldeTec.Core.Interfaces.DataConfig;

/// <summary>
/// Базовый интерфейс для настройки формата элементов данных 
/// </summary>
public interface IDataConfigItemSettings
{
    /// <summary>
    /// Размер столбца в таблице
    /// </summary>
    public double? Width { get; set; }
}
