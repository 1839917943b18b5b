/*
 * Registers AutoMapper maps for "top" data configuration: DataTopProperties converts to and from a
 * DataConfigItem whose type is always top, and DataConfigItemProperties converts to and from
 * IDataTopN. IDataTopN, being an interface, is produced through the concrete
 * DataTopNMeasureFormula map.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class DataTopProfile : Profile
{
    /// <summary>
    /// Custom converter from DataConfigItemProperties to IDataTopN
    /// </summary>
    public sealed class DataTopConverter : ITypeConverter<DataConfigItemProperties, IDataTopN>
    {
        public IDataTopN Convert(DataConfigItemProperties source, IDataTopN destination, ResolutionContext context)
        {
            // The destination is an interface, so the converter builds the concrete
            // DataTopNMeasureFormula through the map registered last in the constructor; without
            // that map this call fails.
            return context.Mapper.Map<DataConfigItemProperties, DataTopNMeasureFormula>(source);
        }
    }

    public DataTopProfile()
    {
        //Mapping DataTopProperties to DataTopNConfig
        CreateMap<DataTopProperties, DataConfigItem>()
            .ForMember(des => des.Type, opt => opt.MapFrom(src => Core.Enums.ConfigValueType.top))
            .ForMember(des => des.Properties, opt => opt.MapFrom(src => src.Properties))
            .ConstructUsing(src => new(Core.Enums.ConfigValueType.top, new()))
            .ReverseMap();

        //Mapping IDataTopN to DataConfigItemProperties and back
        CreateMap<DataTopNMeasureFormula, DataConfigItemProperties>();
        // Include makes an IDataTopN whose runtime type is DataTopNMeasureFormula use that derived
        // map.
        CreateMap<IDataTopN, DataConfigItemProperties>()
            .Include<DataTopNMeasureFormula, DataConfigItemProperties>();
        CreateMap<DataConfigItemProperties, IDataTopN>().ConvertUsing<DataTopConverter>();
        
        CreateMap<DataConfigItemProperties, DataTopNMeasureFormula>();
    }
}
