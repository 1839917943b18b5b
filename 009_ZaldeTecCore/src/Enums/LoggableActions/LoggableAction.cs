namespace ZaldeTec.Core.Enums.LoggableActions;
/// <summary>
/// There are no explicit values, so Entry is 0 and Duplicate is 7 by position; add new actions at
/// the end to keep existing numbers.
/// </summary>
public enum LoggableAction
{
    /// <summary>
    /// Подключение
    /// </summary>
    Entry,

    /// <summary>
    /// Отключение
    /// </summary>
    Exit,

    /// <summary>
    /// Создание ресурса
    /// </summary>
    Create,

    /// <summary>
    /// Обновление ресурса
    /// </summary>
    Update,

    /// <summary>
    /// Удаление ресурса
    /// </summary>
    Delete,

    /// <summary>
    /// Export data
    /// </summary>
    ExportData,

    /// <summary>
    /// Опубликовать 
    /// </summary>
    Publish,

    /// <summary>
    /// Made a duplicate
    /// </summary>
    Duplicate,

    /// <summary>
    /// An API request that only reads (a GET, or a POST to a reading route), as the API audit
    /// records it
    /// </summary>
    RequestRead
}
