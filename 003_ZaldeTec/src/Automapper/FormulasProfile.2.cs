/*
 * Maps formula Function objects to FunctionViewModel for display. The view model's Function
 * property takes the string form of the function type rather than a same-named member.
 */
using AutoMapper;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Formula;

namespace ZaldeTec.Automapper
{
    public sealed class FormulasProfile : Profile
    {
        public FormulasProfile()
        {
            
            CreateMap<Function, FunctionViewModel>()
                .ForMember(dest => dest.Id, cfg => cfg.MapFrom(src => src.Id))
                .ForMember(dest => dest.Function, cfg => cfg.MapFrom(src => src.FunctionTypeString))
                .ForMember(dest => dest.WithBrackets, cfg => cfg.MapFrom(src => src.WithBrackets));
        }
    }
}
