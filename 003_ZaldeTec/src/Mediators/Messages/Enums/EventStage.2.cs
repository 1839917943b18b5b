namespace ZaldeTec.Mediators.Messages.Enums;

/// <summary>
/// Стадии обработки события
/// </summary>
public enum EventStage : byte
{
    /// <summary>
    /// Запуск обработки
    /// </summary>
    Started = 1,

    /// <summary>
    /// Обработка параметров для записи на диск
    /// </summary>
    Fixed = 2,
    
    /// <summary>
    /// Обработка завершена успешно
    /// </summary>
    Completed = 3,
    
    /// <summary>
    /// Ошибка обработки
    /// </summary>
    Error = 4
}
