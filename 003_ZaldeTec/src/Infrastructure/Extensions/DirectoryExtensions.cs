using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Расширения для работы с сущностью Directory.
/// </summary>
public static class DirectoryExtensions
{
    /// <summary>
    /// Проверка, что директория является персональной.
    /// </summary>
    /// <param name="directory">Директория.</param>
    public static bool IsPersonal(this Directory directory)
    {
        // Only the Personal type counts; every other DirectoryType returns false.
        return directory.DirectoryType == DirectoryType.Personal;
    }

    /// <summary>
    /// Проверка, что директория является персональной.
    /// </summary>
    /// <param name="directory">Директория.</param>
    public static bool IsPersonal(this DirectoryRepositoryModel directory)
    {
        return directory.DirectoryType == DirectoryType.Personal;
    }

    /// <summary>
    /// Проверка директории на доступность для пользователя как персональной.
    /// </summary>
    /// <param name="directory">Директория.</param>
    /// <param name="userId">Id пользователя.</param>
    [Obsolete("Использовать IAccessCheckerFacade.IsDirectoryAccessibleAsPersonal.")]
    public static bool IsAccessibleAsPersonal(this Directory directory, string userId)
    {
        // All three must hold, so a locked personal directory is refused even to its owner. The
        // owner match is an ordinal, case-sensitive string comparison.
        return (directory.IsPersonal()) && (directory.OwnerId == userId) && !directory.Locked;
    }

    /// <summary>
    /// Проверка директории на доступность для пользователя как персональной.
    /// </summary>
    /// <param name="directory">Директория.</param>
    /// <param name="userId">Id пользователя.</param>
    [Obsolete("Использовать IAccessCheckerFacade.IsDirectoryAccessibleAsPersonal.")]
    public static bool IsAccessibleAsPersonal(this DirectoryRepositoryModel directory, string userId)
    {
        // Same rule as the Directory overload above; keep the two in step.
        return (directory.IsPersonal()) && (directory.OwnerId == userId) && !directory.Locked;
    }
}
