/*
 * Converts type properties into data config items and back, carrying the type value and the nested
 * properties in both directions.
 */
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models;
using System;

namespace ZaldeTec.Automapper.DashboardItemViewModel.Properties;

public sealed class TypePropertiesProfile : Profile
{
	public TypePropertiesProfile()
	{
		CreateMap<TypeProperties, DataConfigItem>()
			.ConstructUsing(src => new DataConfigItem((Core.Enums.ConfigValueType)src.Type, new DataConfigItemProperties()))
			.ForMember(des => des.Properties,
				opt =>
				{
					opt.MapFrom(src => src.Properties);
				});

		// The reverse direction is written out in full instead of using ReverseMap. Type is mapped
		// back from the item's ConfigValueType, and Properties is mapped from the item's
		// properties.
		CreateMap<DataConfigItem, TypeProperties>() 
			.ForMember(des => des.Type,
			opt =>
			{
				opt.MapFrom(src => src.Type);
			})

			.ForMember(des => des.Properties,
				opt =>
				{
					opt.MapFrom(src => src.Properties);
				});
	}
}
