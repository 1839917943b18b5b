/*
 * Registers AutoMapper maps between the DataSource entity and its export, view and admin shapes.
 * The export and import maps rename the restriction member in opposite directions. Import also
 * drops keys, owner and child data. The view map gets its description from a resolver and carries
 * the type both as text and as the raw enum value. Admin data goes from entity to DTO and then to
 * view model in two separate steps.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSource.AdminPageViewModels;

namespace ZaldeTec.Automapper;

public sealed class DataSourceProfile : Profile
{
    public DataSourceProfile()
    {
        // The export map leaves DataSourceParameters unmapped, so the export view's parameter list
        // is not filled here.
        CreateMap<DataSource, DataSourceExportView>().ForMember(x => x.DatasetCreationRestriction,
            opt => opt.MapFrom(ds => ds.DatasetCreationRestrictionType))
            .ForMember(x => x.DataSourceParameters, opt => opt.Ignore());

        // Import map. Id and OwnerId are ignored so a package never carries over keys or
        // ownership. The category is taken as it is. Parameters always start as an empty list.
        CreateMap<DataSourceExportView, DataSource>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.OwnerId, opt => opt.Ignore())
            .ForMember(dest => dest.DatasetCreationRestrictionType,
                opt => opt.MapFrom(ds => ds.DatasetCreationRestriction))
            .ForMember(dest => dest.Category, opt => opt.MapFrom(ds => ds.Category))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ds => new List<DataSourceParameter>()))
            .ForMember(dest  => dest.DataSets, opt => opt.MapFrom(ds => new List<DataSourceParameter>()));

        // Type holds the enum's ToString() name and DataSourceTypeId holds the enum value itself.
        // ReverseMap also registers the view-model-to-entity direction.
        CreateMap<DataSource, DataSourceViewModel>()
            .ForMember(dest => dest.Description, opt => opt.MapFrom<DataSourceViewModelResolver>())
            .ForMember(dest => dest.Type, opt => opt.MapFrom(src => src.DataSourceType.ToString()))
            .ForMember(dest => dest.DataSourceTypeId, opt => opt.MapFrom(src => src.DataSourceType))
            .ReverseMap();

        // Convention-only map, so members are paired by matching names.
        CreateMap<DataSource, AdminDataSourceRelatedDto>();
        // The enum is shown through GetEnumDescriptionOrName, while DataSourceTypeId keeps the
        // enum value.
        CreateMap<AdminDataSourceRelatedDto, AdminDataSourceRelatedViewModel>()
            .ForMember(x => x.DataSourceType, opt => opt.MapFrom(x => x.DataSourceType.GetEnumDescriptionOrName()))
            .ForMember(x => x.DataSourceTypeId, opt => opt.MapFrom(x => x.DataSourceType));
    }
}
