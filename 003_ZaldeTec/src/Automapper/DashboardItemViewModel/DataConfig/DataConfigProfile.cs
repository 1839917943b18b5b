/*
 * Maps dashboard data-config items between view-model, serialization and database shapes. The
 * properties object is polymorphic. Going one way, the base type forwards to its measure-formula
 * or dimension map. Going back, a converter picks the concrete type, so item Properties keep their
 * concrete type in both directions.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfig;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public sealed class DataConfigProfile : AutoMapper.Profile
    {
        public DataConfigProfile()
        {
            // ReverseMap also creates the flat-to-measure map that the converter calls for items
            // with a formula.
            CreateMap<MeasureFormulaDataConfigItemProperties, DataConfigItemProperties>()
                .ForMember(des => des.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(des => des.Title, opt => opt.MapFrom(src => src.Title))
                .ForMember(des => des.IsSqlMode, opt => opt.MapFrom(src => src.IsSqlMode))
                .ForMember(des => des.Formula, opt => opt.MapFrom(src => src.Formula))
                .ReverseMap();

            // Its reverse is the map the converter falls back to when no formula is present.
            CreateMap<DimensionDataConfigItemProperties, DataConfigItemProperties>()
                .ForMember(des => des.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(des => des.Title, opt => opt.MapFrom(src => src.Title))
                .ReverseMap();

            // Include makes a base-typed source resolve to the derived map for its runtime type,
            // so a measure-formula instance keeps its formula fields.
            CreateMap<AbstractBaseDataConfigItemProperties, DataConfigItemProperties>()
                .Include<MeasureFormulaDataConfigItemProperties, DataConfigItemProperties>()
                .Include<DimensionDataConfigItemProperties, DataConfigItemProperties>();

            // A custom converter, not AutoMapper, chooses which concrete destination class to
            // create.
            CreateMap<DataConfigItemProperties, AbstractBaseDataConfigItemProperties>()
                .ConvertUsing<AbstractBaseDataConfigItemPropertiesConverter>();

            CreateMap<ViewModels.Dashboard.Item.TypedDataConfigItem, DataConfigItem>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type))
                .ForMember(dest => dest.Properties, opt => opt.MapFrom(src => src.Properties))
                .ReverseMap();

            CreateMap<ViewModels.Dashboard.Item.TypedDataConfig, Database.Models.DashboardItem.DataConfig>()
                .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.Type))
                .ForMember(dest => dest.Data, opt => opt.MapFrom(src => src.Data))
                .ReverseMap();
        }

        public sealed class AbstractBaseDataConfigItemPropertiesConverter : ITypeConverter<DataConfigItemProperties, AbstractBaseDataConfigItemProperties>
        {
            public AbstractBaseDataConfigItemProperties Convert(DataConfigItemProperties source, AbstractBaseDataConfigItemProperties destination, ResolutionContext context)
            {
                // A non-empty formula marks a measure: Formula "A+B" yields a MeasureFormula
                // instance, while null or "" yields a Dimension instance.
                if (!string.IsNullOrEmpty(source.Formula))
                {
                    return context.Mapper.Map<DataConfigItemProperties, MeasureFormulaDataConfigItemProperties>(source);
                }
                return context.Mapper.Map<DataConfigItemProperties, DimensionDataConfigItemProperties>(source);
            }
        }
    }
}
