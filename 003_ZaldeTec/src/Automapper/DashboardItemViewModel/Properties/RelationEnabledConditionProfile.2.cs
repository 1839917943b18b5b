/*
 * Maps relation-enabled conditions to RelationSourceField and back; they come as a field variant
 * or a formula variant behind IRelationEnabledCondition. The formula variant stores its Formula
 * and Id in ValueFormula and ValueFormulaId, and the reverse trip uses RelationEnabledConverter to
 * choose which variant to build.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel.Properties;

public sealed class RelationEnabledConditionProfile : Profile
{
    public RelationEnabledConditionProfile()
    {
        CreateMap<RelationEnabledConditionField, RelationSourceField>();

        CreateMap<RelationEnabledConditionFormula, RelationSourceField>()
            .ForMember(des => des.ValueFormula, opt => opt.MapFrom(src => src.Formula))
            .ForMember(des => des.ValueFormulaId, opt => opt.MapFrom(src => src.Id))
            .ForMember(des => des.Title, opt => opt.MapFrom(src => src.Title));


        // Include makes a map from the interface use the map for the object's runtime type, so a
        // formula condition still fills ValueFormula.
        CreateMap<IRelationEnabledCondition, RelationSourceField>()
            .Include<RelationEnabledConditionField, RelationSourceField>()
            .Include<RelationEnabledConditionFormula, RelationSourceField>();

        CreateMap<RelationSourceField, IRelationEnabledCondition>()
            .ConvertUsing<RelationEnabledConverter>();

        CreateMap<RelationSourceField, RelationEnabledConditionField>();
        CreateMap<RelationSourceField, RelationEnabledConditionFormula>()
            .ForMember(des => des.Formula, opt => opt.MapFrom(src => src.ValueFormula))
            .ForMember(des => des.Id, opt => opt.MapFrom(src => src.ValueFormulaId))
            .ForMember(des => des.Title, opt => opt.MapFrom(src => src.Title));


    }

    public sealed class RelationEnabledConverter : ITypeConverter<RelationSourceField, IRelationEnabledCondition>
    {
        public IRelationEnabledCondition Convert(RelationSourceField source, IRelationEnabledCondition destination, ResolutionContext context)
        {
            // A ValueFormula with any text selects the formula variant. Null or empty falls back
            // to the field variant, which copies members by matching name.
            if (!string.IsNullOrEmpty(source.ValueFormula))
            {
                // Mapping through context.Mapper reuses the concrete maps registered in the
                // profile's constructor.
                return context.Mapper.Map<RelationSourceField, RelationEnabledConditionFormula>(source);
            }
            return context.Mapper.Map<RelationSourceField, RelationEnabledConditionField>(source);
        }
    }

}
