namespace ZaldeTec.Models.Enums;

/// <summary>
/// Перечисление, которое позволяет описать тип мета информации
/// </summary>
public enum MetaInformationType
{
    /// <summary>
    /// Тип мета информации, которая представляет из себя информацию о NDV полей, используемуется при фильтрации в датасетах.
    /// </summary>
    LowCardinalityMetaInformation = 1,
    
    /// <summary>
    /// Тип мета информации, которая представляет из себя сводную статистику полей - min, max, count
    /// </summary>
    DataSetMetaInformation = 2
}
