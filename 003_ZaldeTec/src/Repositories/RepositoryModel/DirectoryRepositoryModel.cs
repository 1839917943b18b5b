/*
 * Exposes a directory's id, lock flag, DirectoryType and optional owner id as a mutable record
 * that also satisfies IDirectoryInfoForCheckPersonal.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DirectoryRepositoryModel : IEntity<int>, IDirectoryInfoForCheckPersonal
{
    public int Id { get; set; }

    public bool Locked { get; set; }

    public DirectoryType DirectoryType { get; set; }

    public string? OwnerId { get; set; }
}
