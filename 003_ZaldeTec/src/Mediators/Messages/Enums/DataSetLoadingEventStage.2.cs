namespace ZaldeTec.Mediators.Messages.Enums;

/// <summary>
/// Стадии обработки события загрузки данных
/// </summary>
public enum DataSetLoadingEventStage : byte
{
    /// <summary>
    /// Запуск загрузки
    /// </summary>
    Started = 1,

    /// <summary>
    /// Данные успешно загружены во временную таблицу Db
    /// </summary>
    LoadedInTemp = 2,

    /// <summary>
    /// Данные успешно загружены
    /// </summary>
    Completed = 3,
    
    /// <summary>
    /// Ошибка обработки
    /// </summary>
    Error = 4
}
