/*
 * Decides whether a directory counts as a user's personal one, applying the same rule to the
 * entity and to the repository model.
 */
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Infrastructure.Extensions;

public static class DirectoryExtensions
{
    public static bool IsAccessibleAsPersonal(this Models.Directory directory, string userId)
    {
        // All three conditions must hold: the type is Personal, OwnerId equals userId by ordinal
        // comparison, and the directory is not locked.
        return directory.DirectoryType == DirectoryType.Personal
            && directory.OwnerId == userId
            && !directory.Locked;
    }
    
    public static bool IsAccessibleAsPersonal(this DirectoryRepositoryModel directory, string userId)
    {
        return directory.DirectoryType == DirectoryType.Personal
            && directory.OwnerId == userId
            && !directory.Locked;
    }
}
