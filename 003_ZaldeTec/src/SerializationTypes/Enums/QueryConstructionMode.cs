namespace ZaldeTec.SerializationTypes.Enums;

/// <summary>
/// Table is 0 and therefore the default construction mode.
/// </summary>
public enum QueryConstructionMode
{
    /// <summary>
    /// Режим работы с таблицей
    /// </summary>
    Table = 0,
    /// <summary>
    /// Режим работы с моделью
    /// </summary>
    Model = 1,
    /// <summary>
    /// Режим предпросмотра таблиц в моделе
    /// </summary>
    ModelTablePreview = 2,
}
