using System;
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;

namespace ZaldeTec.ViewModels.Audit;

/// <summary>
/// View модель <see cref="AuditRecord" />. 
/// </summary>
public sealed class AuditViewModel
{
    /// <summary>
    /// Имя пользователя.
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// Время события.
    /// </summary>
    public DateTime ActionTime { get; set; }

    /// <summary>
    /// Название секции.
    /// </summary>
    public string Section { get; set; }
    
    /// <summary>
    /// Название страницы.
    /// </summary>
    [Obsolete(
        "27.05.25 в рамках баги BI-4880 было выявлено что это свойство не используется как минимум с версии 1.30. Это свойство не имеет смысла так как все его значения либо дублируют значения свойства EntityName, либо равны null. Удалить позже если свойство останется невостребованным")]
    public string Page { get; set; }

    /// <summary>
    /// Идентификатор.
    /// </summary>
    public string EntityId { get; set; }

    /// <summary>
    /// Название объекта.
    /// </summary>
    public string EntityName { get; set; }

    /// <summary>
    /// Время выхода.
    /// </summary>
    public DateTime? ExitTime { get; set; }

    /// <summary>
    /// Продолжительность сессии.
    /// </summary>
    public double? SessionTime { get; set; }

    /// <summary>
    /// Результат операции.
    /// </summary>
    public StatusOperation AccessStatus { get; set; }
}
