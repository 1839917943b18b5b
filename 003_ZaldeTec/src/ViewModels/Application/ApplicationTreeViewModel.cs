using System.Collections.Generic;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Модель каталога с приложениями для дерева.
/// </summary>
public sealed class ApplicationTreeViewModel {
    /// <summary>
    /// Код каталога.
    /// </summary>
    public int DirectoryId { get; set; }

    /// <summary>
    /// Имя каталога.
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Приватная директория.
    /// </summary>
    public bool IsPersonal { get; set; }

    /// <summary>
    /// Список приложений в каталоге.
    /// </summary>
    public IEnumerable<ApplicationTrunc> Applications { get; set; }
}
