namespace ZaldeTec.SerializationTypes.Enums;

/// <summary>
/// Тип метаинформации
/// </summary>
public enum MetaInformationType
{
    /// <summary>
    /// информация о столбцах с low-cardinality
    /// </summary>
    LowCardinalityMetaInformation = 1,
    /// <summary>
    /// Информация о датасете
    /// </summary>
    DataSetMetaInformation = 2
}
