namespace ZaldeTec.Core.Interfaces.DataConfig;

/// <summary>
/// Базовый интерфейс для конфигурации элементов данных. Например, Filter, Value, Series, Segment, CategoryAxis 
/// </summary>
public interface IDataConfigProperties<T> where T : IDataConfigItemProperties
{
    /// <summary>
    /// Binds a data config element such as a filter, value or series to its item properties type T.
    /// </summary>
    public T Properties { get; set; } 
}
