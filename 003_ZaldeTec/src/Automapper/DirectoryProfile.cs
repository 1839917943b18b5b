/*
 * Registers AutoMapper maps and query projections between directory entities, DTOs and admin-page
 * view models. The projections turn a Directory into a DTO inside a queryable, and plain maps then
 * turn those DTOs into view models. The directory DTO and the export view model map both ways.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Directory.AdminPageViewModels;
using Directory = ZaldeTec.Database.Entities.Directory;
using EnumDirectoryType = ZaldeTec.Database.Models.Enums.DirectoryType;

namespace ZaldeTec.Automapper;

public sealed class DirectoryProfile : Profile
{
    public DirectoryProfile()
    {
        CreateMap<DirectoryDTO, DirectoryExportViewModel>()
            .ReverseMap();

        // IsPersonal compares the directory type with Personal as ints. ApplicationCount is the
        // size of Applications, so a directory with three applications gives 3.
        CreateMap<Directory, AdminPageDirectoryViewModel>()
            .ForMember(dest => dest.IsPersonal, opt => opt.MapFrom(src => (int)src.DirectoryType == (int)EnumDirectoryType.Personal))
            .ForMember(dest => dest.ApplicationCount, opt => opt.MapFrom(src => src.Applications.Count));

        // CreateProjection maps are usable only through ProjectTo on a queryable, not through Map.
        // That is why the derived members are declared again here.
        CreateProjection<Directory, AdminPageDirectoryDto>()
            .ForMember(dest => dest.IsPersonal, opt => opt.MapFrom(src => (int)src.DirectoryType == (int)EnumDirectoryType.Personal))
            .ForMember(dest => dest.ApplicationCount, opt => opt.MapFrom(src => src.Applications.Count));

        CreateProjection<Directory, AdminDirectoryRelatedDto>()
            .ForMember(dest => dest.IsPersonal, opt => opt.MapFrom(src => (int)src.DirectoryType == (int)EnumDirectoryType.Personal));

        CreateMap<AdminPageDirectoryDto, AdminPageDirectoryViewModel>();

        CreateMap<AdminDirectoryRelatedDto, AdminDirectoryRelatedViewModel>();
    }
}
