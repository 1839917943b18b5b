namespace ZaldeTec.Mediators.Messages.Enums;

/// <summary>
/// Тип изменения
/// </summary>
public enum EventChangeType : byte
{
    /// <summary>
    /// Новый объект
    /// </summary>
    Added = 1,
    
    /// <summary>
    /// Изменение объекта
    /// </summary>
    Updated = 2,
    
    /// <summary>
    /// Удаленный объект
    /// </summary>
    Removed = 3,
}
