/*
 * Maps variable overrides from entity to DTO and then to the response. The expression id travels
 * as VariableId and ends up as the response's Id.
 */
using AutoMapper;
using ZaldeTec.DTOs.VariablesDTOs;
using ZaldeTec.ViewModels.Variable;

namespace ZaldeTec.Automapper
{
    public sealed class VariableProfile : Profile
    {
        public VariableProfile()
        {
            CreateMap<Database.Entities.VariableOverride, VariableOverrideDTO>()
                .ForMember(dest => dest.Value, opt => opt.MapFrom(s => s.Value))
                .ForMember(dest => dest.VariableId, opt => opt.MapFrom(s => s.ExpressionApplicationReference.ExpressionId));

            CreateMap<VariableOverrideDTO, VariableOverrideResponse>()
                .ForMember(x => x.Id, opt => opt.MapFrom(s => s.VariableId));
        }
    }
}
