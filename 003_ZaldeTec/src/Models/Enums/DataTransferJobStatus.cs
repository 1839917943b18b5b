using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Состояние задачи подзагрузки данных
/// </summary>
public enum DataTransferJobStatus
{
    /// <summary>
    /// Запланированно 
    /// </summary>
    Scheduled = 0,

    /// <summary>
    /// Выполняется (стадии текущего процесса перечислены в <see cref="ActionTypeDataTransfer"/>)
    /// </summary>
    [Description("In progress")]
    InProgress = 1,

    /// <summary>
    /// Завершилась успешно 
    /// </summary>
    Finished = 2,

    /// <summary>
    /// Завершилась с ошибкой 
    /// </summary>
    Failed = 3,

    /// <summary>
    /// Аварийное завершение процесса (данные на момент старта сервиса)
    /// </summary>
    Crashed = 4,
    
    /// <summary>
    /// Процесс отменен пользователем
    /// </summary>
    [Description("Canceled by user")]
    CanceledByUser = 5,

    /// <summary>
    /// Родительский датасет не существует
    /// </summary>
    ParentDatasetNotExists = 6,
    
    /// <summary>
    /// База данных не существует
    /// </summary>
    DatabaseNotExists = 7

}
