/*
 * Registers AutoMapper maps between the top-N data settings and the generic data config item and
 * its properties, in both directions. Any request for the IDataTopN interface goes through
 * DataTopConverter, which calls back into the mapper and returns a DataTopNMeasureFormula. That
 * only works while the plain properties-to-formula map below stays registered.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;



public sealed class DataTopProfile : Profile
{
    public DataTopProfile()
    {
        CreateMap<DataTopNMeasureFormula, DataConfigItemProperties>();

        // Include sends a DataTopNMeasureFormula passed in as IDataTopN through its own derived
        // map rather than the interface map.
        CreateMap<IDataTopN, DataConfigItemProperties>()
            .Include<DataTopNMeasureFormula, DataConfigItemProperties>();
        // AutoMapper cannot construct an interface, so the converter chooses the concrete type.
        CreateMap<DataConfigItemProperties, IDataTopN>()
            .ConvertUsing<DataTopConverter>();

        CreateMap<DataConfigItemProperties, DataTopNMeasureFormula>();

        // Type is always TopN, whatever the source. ConstructUsing creates the item with empty
        // properties, which the member map then fills. ReverseMap adds the item-to-top-N
        // direction.
        CreateMap<DataTopProperties, DataConfigItem>()
            .ForMember(des => des.Type, opt => opt.MapFrom(src => ConfigValueType.TopN))
            .ForMember(des => des.Properties, opt => opt.MapFrom(src => src.Properties))
            .ConstructUsing(src => new DataConfigItem(ConfigValueType.TopN, new DataConfigItemProperties()))
            .ReverseMap();
    }

    public sealed class DataTopConverter : ITypeConverter<DataConfigItemProperties, IDataTopN>
    {
        /// <summary>
        /// The incoming destination is ignored, so each call returns a newly mapped object.
        /// </summary>
        public IDataTopN Convert(DataConfigItemProperties source, IDataTopN destination, ResolutionContext context)
        {
            var mapperd = context.Mapper.Map<DataConfigItemProperties, DataTopNMeasureFormula>(source);

            return mapperd;
        }
    }

}
