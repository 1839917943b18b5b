/*
 * Maps downloadable artefacts to archive DTOs and back. DisplayName becomes IncludedFileName on
 * the way out and returns to DisplayName on the way in.
 */
using AutoMapper;
using ZaldeTec.DTOs.FilesDTOs;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper;

/// <summary> The details downloadable archive profile.</summary>
public class DetailsDownloadableArchiveProfile : Profile
{
    /// <summary> Initializes a new instance of the <see cref="DetailsDownloadableArchiveProfile" /> class.</summary>
    public DetailsDownloadableArchiveProfile()
    {
        // Path is mapped explicitly even though the names match; the other same-named members map
        // by convention.
        CreateMap<DetailsDownloadableArtefact, DetailsDownloadableArchiveDto>()
            .ForMember(dest => dest.Path, opt => opt.MapFrom(ost => ost.Path))
            .ForMember(dest => dest.IncludedFileName, opt => opt.MapFrom(ost => ost.DisplayName));
        // Mirrors the forward map, so a round trip keeps both Path and the display name.
        CreateMap<DetailsDownloadableArchiveDto, DetailsDownloadableArtefact>()
            .ForMember(dest => dest.Path, opt => opt.MapFrom(ost => ost.Path))
            .ForMember(dest => dest.DisplayName, opt => opt.MapFrom(ost => ost.IncludedFileName));
    }
}
