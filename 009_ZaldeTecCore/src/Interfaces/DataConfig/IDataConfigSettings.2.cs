namespace ZaldeTec.Core.Interfaces.DataConfig;
/// <summary>
/// Базовый интерфейс для настройки формата элементов данных 
/// </summary>
public interface IDataConfigSettings<T> where T : IDataConfigItemSettings
{
    /// <summary>
    /// Универсальный формат для данных
    /// </summary>
    public T Settings { get; set; }
}
