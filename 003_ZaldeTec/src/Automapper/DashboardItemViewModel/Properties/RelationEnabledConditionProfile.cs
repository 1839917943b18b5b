/*
 * Converts relation-enabled conditions between their two concrete shapes, field and formula, and
 * the flat RelationSourceField, in both directions. Going to the flat type, the maps declared on
 * the interface dispatch to the runtime type, so the formula renames apply. Going back, a
 * converter picks the concrete type by whether ValueFormula is set, then maps with the concrete
 * maps at the end of the constructor.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel.Properties
{
#nullable disable
    public sealed class RelationEnabledConditionProfile : Profile
    {
        public RelationEnabledConditionProfile() : base()
        {
            // Field conditions copy across purely by matching member names.
            _ = CreateMap<RelationEnabledConditionField, RelationSourceField>();
            // Formula conditions store their text and id under different names on the flat type:
            // Formula becomes ValueFormula, and Id becomes ValueFormulaId.
            _ = CreateMap<RelationEnabledConditionFormula, RelationSourceField>()
                .ForMember(des => des.ValueFormula, (IMemberConfigurationExpression<RelationEnabledConditionFormula, RelationSourceField, string> opt) =>
                    opt.MapFrom(src => src.Formula))
                .ForMember(des => des.ValueFormulaId, (IMemberConfigurationExpression<RelationEnabledConditionFormula, RelationSourceField, int?> opt) =>
                    opt.MapFrom(src => src.Id))
                .ForMember(des => des.Title, (IMemberConfigurationExpression<RelationEnabledConditionFormula, RelationSourceField, string> opt) =>
                    opt.MapFrom(src => src.Title));

            // Include makes a mapping whose source is typed as the interface use the map for the
            // object's runtime type, rather than name matching on the interface alone.
            _ = CreateMap<IRelationEnabledCondition, RelationSourceField>()
                .Include<RelationEnabledConditionField, RelationSourceField>()
                .Include<RelationEnabledConditionFormula, RelationSourceField>();

            // An interface cannot be instantiated, so the converter decides which concrete
            // condition to build.
            CreateMap<RelationSourceField, IRelationEnabledCondition>()
                .ConvertUsing<RelationEnabledConverter>();

            _ = CreateMap<RelationSourceField, RelationEnabledConditionField>();
            _ = CreateMap<RelationSourceField, RelationEnabledConditionFormula>()
                .ForMember(des => des.Formula, (IMemberConfigurationExpression<RelationSourceField, RelationEnabledConditionFormula, string> opt) =>
                    opt.MapFrom(src => src.ValueFormula))
                .ForMember(des => des.Id, (IMemberConfigurationExpression<RelationSourceField, RelationEnabledConditionFormula, int?> opt) =>
                    opt.MapFrom(src => src.ValueFormulaId))
                .ForMember(des => des.Title, (IMemberConfigurationExpression<RelationSourceField, RelationEnabledConditionFormula, string> opt) =>
                    opt.MapFrom(src => src.Title));

        }

        /// <summary>
        /// Builds the concrete condition through context.Mapper, so it uses the same
        /// configuration's maps for field and formula conditions.
        /// </summary>
        public sealed class RelationEnabledConverter : ITypeConverter<RelationSourceField, IRelationEnabledCondition>
        {
            public IRelationEnabledCondition Convert(RelationSourceField source, IRelationEnabledCondition destination, ResolutionContext context)
            {
                // With ValueFormula "x" and ValueFormulaId 5, the result is a formula condition
                // with Formula "x" and Id 5. A formula condition whose Formula is null or empty
                // comes back as a field condition.
                if (!string.IsNullOrEmpty(source.ValueFormula))
                {
                    return context.Mapper.Map<RelationEnabledConditionFormula>(source);
                }

                return context.Mapper.Map<RelationEnabledConditionField>(source);

            }
        }
    }
#nullable restore
}
