/*
 * Copies only a directory's type, owner and lock flag into a small DTO, and throws
 * ArgumentNullException for a null directory rather than returning an empty DTO.
 */
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DirectoriesDTOs;
using Directory = ZaldeTec.Database.Entities.Directory;
namespace ZaldeTec.Infrastructure.Mappers;

public static class DirectoryMapper
{
    public static DirectoryInfoForCheckPersonalDTO MapToDirectoryInfoForCheckPersonalDTO(this Directory source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DirectoryInfoForCheckPersonalDTO
        {
            DirectoryType = source.DirectoryType,
            OwnerId = source.OwnerId,
            Locked = source.Locked
        };
    }
}
