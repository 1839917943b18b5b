/*
 * Turns a layer link tree (groups plus loose layers) into its view model by mapping each level's
 * collections with the maps declared here.
 */
using AutoMapper;
using ZaldeTec.DTOs.GeoServersDTOs.Layers;
using ZaldeTec.ViewModels.GeoServers.Layers;

namespace ZaldeTec.Automapper
{
    public sealed class LayersLinkTreeProfile : Profile
    {
        public LayersLinkTreeProfile()
        {
            CreateMap<LayersLinkTreeDto, LayersLinkTreeViewModel>()
                .ForMember(
                    dest => dest.Groups,
                    opt => opt.MapFrom(x => x.LayerGroups)
                )
                .ForMember(
                    dest => dest.Layers,
                    opt => opt.MapFrom(x => x.Layers)
                );
            
            CreateMap<LayerGroupDto, LayerGroupViewModel>()
                .ForMember(
                    dest => dest.Layers,
                    opt => opt.MapFrom(x => x.Layers)
                );

            // No explicit members, so only properties whose names match between the two types are
            // copied.
            CreateMap<LayerDto, LayerLinkViewModel>();
        }
    }
}
