using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.DTOs.DirectoriesDTOs;

/// <summary>
/// Directory DTO representing for using in a cache
/// </summary>
public readonly record struct DirectoryCachedDTO : IDirectoryInfoForCheckPersonal
{
    /// <inheritdoc/>
    public required int Id { get; init; }

    /// <inheritdoc/>
    public required DirectoryType DirectoryType { get; init; }

    /// <inheritdoc/>
    public required string OwnerId { get; init; }

    /// <summary>
    /// Takes part in record equality, so summaries differing only in lock state compare unequal.
    /// </summary>
    public required bool Locked { get; init; }
}
