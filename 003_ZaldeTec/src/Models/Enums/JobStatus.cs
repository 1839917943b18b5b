using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums;

/// <summary>
/// Статус выполнения задачи ETL (Extract, Transform, Load)
/// </summary>
public enum JobStatus
{
    /// <summary>
    /// Запланированно
    /// </summary>
    Scheduled = 0,
        
    /// <summary>
    /// В процессе
    /// </summary>
    InProgress = 1,
        
    /// <summary>
    /// Закончилось удачно
    /// </summary>
    Finished = 2,
        
    /// <summary>
    /// Закончилось с ошибкой
    /// </summary>
    Failed = 3
}
