/*
 * Readonly value type behind IDirectoryInfoForCheckPersonal; every property is required, so object
 * initializers must set directory type, owner id and lock flag.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;

namespace ZaldeTec.DTOs.DirectoriesDTOs;


public readonly record struct DirectoryInfoForCheckPersonalDTO : IDirectoryInfoForCheckPersonal
{
    public required DirectoryType DirectoryType { get; init; }
    public required string OwnerId { get; init; }
    public required bool Locked { get; init; }
}
