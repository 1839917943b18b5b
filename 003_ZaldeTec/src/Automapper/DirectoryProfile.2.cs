/*
 * Registers maps and query projections for directories. An export DTO maps to and from an export
 * view model, and directory entities map to admin-page view models and DTOs. Those DTOs then map
 * on to view models. IsPersonal is true only for the Personal directory type, and ApplicationCount
 * is the size of Applications.
 */
using AutoMapper;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Directory;
using ZaldeTec.ViewModels.Directory.AdminPageViewModels;

namespace ZaldeTec.Automapper;

public sealed class
    DirectoryProfile : Profile
{
    public DirectoryProfile()
    {
        CreateMap<DirectoryDTO, DirectoryExportViewModel>()
            
            .ReverseMap();

        // Uses the same rules as the projection below, but for in-memory Map calls.
        CreateMap<Models.Directory, AdminPageDirectoryViewModel>()
            .ForMember(
                dest => dest.IsPersonal,
                opt => opt.MapFrom(src => src.DirectoryType == Models.Enums.DirectoryType.Personal)
            )
            .ForMember(
                dest => dest.ApplicationCount,
                opt => opt.MapFrom(src => src.Applications.Count));
        
        // CreateProjection registers this pair for ProjectTo only, so the flag and count are
        // computed within the projected query.
        CreateProjection<Models.Directory, AdminPageDirectoryDto>()
            .ForMember(
                dest => dest.IsPersonal,
                opt => opt.MapFrom(src => src.DirectoryType == Models.Enums.DirectoryType.Personal)
            )
            .ForMember(
                dest => dest.ApplicationCount,
                opt => opt.MapFrom(src => src.Applications.Count));
        
        CreateProjection<Models.Directory, AdminDirectoryRelatedDto>()
            .ForMember(
                dest => dest.IsPersonal,

                opt => opt.MapFrom(src => src.DirectoryType == Models.Enums.DirectoryType.Personal)
            );
        
        // Relies on same-named members, so IsPersonal and ApplicationCount are copied as the
        // projection computed them.
        CreateMap<AdminPageDirectoryDto, AdminPageDirectoryViewModel>();
        CreateMap<AdminDirectoryRelatedDto, AdminDirectoryRelatedViewModel>();
    }
}
