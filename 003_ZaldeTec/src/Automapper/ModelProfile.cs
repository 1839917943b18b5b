/*
 * Maps model state to the model info response, and back again through ReverseMap.
 */
using AutoMapper;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.Automapper
{
    public sealed class ModelProfile : Profile
    {
        public ModelProfile()
        {
            CreateMap<ModelStateDTO, ModelInfoResponse>().ReverseMap();
        }
    }
}
