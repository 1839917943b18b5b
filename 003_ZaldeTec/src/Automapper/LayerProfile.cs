/*
 * Defines how layer-graph nodes and vertices become the layer view models. Each node carries its
 * name, title and child nodes across. Each vertex carries only its name and title.
 */
using AutoMapper;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.ViewModels.GeoServers.Layers;

namespace ZaldeTec.Automapper
{
    public sealed class LayerProfile : Profile
    {
        public LayerProfile()
        {
            // AutoMapper maps the Nodes collection into Layers one element at a time, using the
            // map registered for each element's type.
            CreateMap<LayersGraphNode, NodeLayerViewModel>()
                .ForMember(
                    dest => dest.Name,
                    opt => opt.MapFrom(x => x.Name)
                )
                .ForMember(
                    dest => dest.Title,
                    opt => opt.MapFrom(x => x.Title)
                )
                .ForMember(
                    dest => dest.Layers,
                    opt => opt.MapFrom(x => x.Nodes)
                );

            CreateMap<LayerGraphVertex, LayerViewModel>()
                .ForMember(
                    dest => dest.Name,
                    opt => opt.MapFrom(x => x.Name)
                )
                .ForMember(
                    dest => dest.Title,
                    opt => opt.MapFrom(x => x.Title)
                );
        }
    }
}
