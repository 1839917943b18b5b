using System;
using ZaldeTec.Core.Interfaces.Models;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Представляет DTO приложения.
/// </summary>
public sealed record ApplicationDto : IResource<int> {
    /// <inheritdoc/>
    public int Id { get; set; }

    /// <summary>
    ///Код оригинального приложения в хранилище.
    /// </summary>
    public Guid? OriginalId { get; set; }

    /// <summary>
    /// Наименование приложения.
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// Описание приложения.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Иконка приложения.
    /// </summary>
    public string? Icon { get; set; }

    /// <summary>
    /// Код пользователя-владельца приложения.
    /// </summary>
    public string? OwnerId { get; set; }

    /// <summary>
    /// ФИО пользователя-владельца приложения.
    /// </summary>
    public string? OwnerName { get; set; }

    /// <summary>
    /// Дата создания.
    /// </summary>
    public DateTime? DateCreated { get; set; }

    /// <summary>
    /// Дата обновления.
    /// </summary>
    public DateTime? DateModified { get; set; }
    
    /// <summary>
    /// Изменено посредством нового QueryBuilder.
    /// </summary>
    public bool UsedNewQueryBuilder { get; set; }
}
