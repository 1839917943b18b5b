using System.ComponentModel.DataAnnotations;
using ZaldeTec.Core.Enums;

#pragma warning disable CS8618

namespace ZaldeTec.Database.Entities;

/// <summary>
/// EF Core stores AuthenticationType as an int by default. The 0 and 1 meanings listed below
/// therefore depend on the order of enum members.
/// </summary>
public sealed class UserToken
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Идентификатор владельца токена
    /// </summary>
    public string UserId { get; set; }

    /// <summary>
    /// Токен доступа
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Токен обновления автовхода
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// Дата входа
    /// </summary>
    public DateTime EntryDate { get; set; }

    /// <summary>
    /// Зарезервирован под функционал блокировки/разблокировки входа для текущего токена
    /// </summary>
    public bool IsBlocked { get; set; }

    /// <summary>
    /// Источник авторизации
    /// 0 - внутренняя БД
    /// 1 - Active Directory
    /// </summary>
    public AuthenticationType AuthenticationType { get; set; }
}
