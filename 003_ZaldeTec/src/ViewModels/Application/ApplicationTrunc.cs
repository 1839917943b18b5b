using System;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Модель урезанной информации о приложении.
/// </summary>
public sealed class ApplicationTrunc {
    /// <summary>
    /// Код.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Название.
    /// </summary>
    public string Name { get; set; }
}
