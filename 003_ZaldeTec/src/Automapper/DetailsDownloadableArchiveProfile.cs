/*
 * Defines two-way mapping between downloadable artefacts and archive DTOs. Path is copied as it
 * is, and the artefact's DisplayName is paired with the DTO's IncludedFileName.
 */
using AutoMapper;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper
{
    public class DetailsDownloadableArchiveProfile : Profile
    {
        public DetailsDownloadableArchiveProfile() 
        {
            CreateMap<DetailsDownloadableArtefact, DetailsDownloadableArchiveDto>()
                .ForMember(dest => dest.Path , opt=> opt.MapFrom(ost => ost.Path))
                .ForMember(dest => dest.IncludedFileName , opt=> opt.MapFrom(ost => ost.DisplayName));

            // Mirrors the forward map pair for pair, so an artefact mapped to a DTO and back keeps
            // its Path and display name.
            CreateMap<DetailsDownloadableArchiveDto, DetailsDownloadableArtefact>()
                .ForMember(dest => dest.Path, opt => opt.MapFrom(ost => ost.Path))
                .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(ost => ost.IncludedFileName));
        }
    }
}
