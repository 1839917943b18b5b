using ZaldeTec.Core.Operations;
using System;

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// Display model for one access record. SessionTime is nullable here, whereas the filter treats a
/// record without an exit time as a session of 0 seconds.
/// </summary>
public sealed class AuditViewModel
{
    /// <summary>
    /// Пользователь
    /// </summary>
    public string? UserName { get; set; }

    /// <summary>
    /// Время действия
    /// </summary>
    public DateTime ActionTime { get; set; }

    /// <summary>
    /// Имя раздела
    /// </summary>
    public string? Section { get; set; }

    /// <summary>
    /// Идентификатор объекта
    /// </summary>
    public string? EntityId { get; set; }

    /// <summary>
    /// Имя объекта
    /// </summary>
    public string? EntityName { get; set; }

    /// <summary>
    /// Время выхода
    /// </summary>
    public DateTime? ExitTime { get; set; }

    /// <summary>
    /// Время сессии
    /// </summary>
    public int? SessionTime { get; set; }

    /// <summary>
    /// Статус доступа
    /// </summary>
    public StatusOperation AccessStatus { get; set; }
}
