/*
 * Immutable positional record for a directory, with its personal flag and access modifiers.
 */
using System.ComponentModel.DataAnnotations;
using ZaldeTec.DTOs.ResourcesDTOs;
namespace ZaldeTec.DTOs.DirectoriesDTOs;

public sealed record DirectoryDTO(
    int Id ,
    string Name ,
    string Description,
    bool IsPersonal,
    ResourceModifierDTO AccessModifiers
);
