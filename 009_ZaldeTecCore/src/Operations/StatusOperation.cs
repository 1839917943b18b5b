namespace ZaldeTec.Core.Operations;

/// <summary>
/// Статус завершения операции с перечнем поддерживаемых состояний 
/// </summary>
public enum StatusOperation
{
    /// <summary>
    /// Успешное выполнение
    /// </summary>
    Success,
    /// <summary>
    /// Произошла ошибка при выполнении 
    /// </summary>
    Exception,
    /// <summary>
    /// Результат отсутствует
    /// </summary>
    NotFound,
    /// <summary>
    /// Доступ запрещен
    /// </summary>
    AccessDenied,
    /// <summary>
    /// Операция отменена
    /// </summary>
    Aborted,
    /// <summary>
    /// Ошибка дублирования (конфликт) 
    /// </summary>
    Conflict
}
