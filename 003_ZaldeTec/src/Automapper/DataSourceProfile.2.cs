/*
 * Registers AutoMapper maps that move data sources between the entity, an export view, a view
 * model, and admin-page DTO and view model types. Export maps the entity to the export view, and
 * import maps it back. The admin path first maps the entity to a DTO. It then maps that DTO to a
 * view model whose type text comes from the enum's description or name.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSource;
using ZaldeTec.ViewModels.DataSource.AdminPageViewModels;
using System.Collections.Generic;
using DataSource = ZaldeTec.Models.DataSource;


namespace ZaldeTec.Automapper;

/// <summary>
/// The datasource profile.
/// </summary>
/// <seealso cref="Profile"/>
public sealed class
    DataSourceProfile : Profile
{
    /// <summary>
    /// Initializes a new instance of the <see cref="DataSourceProfile"/> class.
    /// </summary>
    public DataSourceProfile()
    {
        // DataSourceParameters is left unset by this map.
        CreateMap<DataSource, DataSourceExportView>()
            .ForMember(
                x => x.DataSourceParameters,
                opt => opt.Ignore());
        // Id and OwnerId are ignored, so an import never copies them from the export view. A
        // TabularSql category is stored as Sql, and every other category passes through unchanged.
        // Parameters and DataSets both start as new empty lists.
        CreateMap<DataSourceExportView, DataSource>()
            .ForMember(
                dest => dest.Id, opt => opt.Ignore())
            .ForMember(
                dest => dest.OwnerId,
                opt => opt.Ignore()
            ).ForMember(
                dest => dest.Category,
                opt => opt.MapFrom(ds => ds.Category == DataSourceCategory.TabularSql
                    ? DataSourceCategory.Sql
                    : ds.Category)
            ).ForMember(
                dest => dest.Parameters,
                opt => opt.MapFrom(ds => new List<DataSourceParameter>())
            ).ForMember(
                dest => dest.DataSets,
                opt => opt.MapFrom(ds => new List<DataSourceParameter>()));
        // Description goes through DataSourceViewModelResolver, which turns a null description
        // into an empty string. Type holds the enum's ToString text, and DataSourceTypeId holds
        // the enum value. ReverseMap also registers the view-model-to-entity direction.
        CreateMap<DataSource, DataSourceViewModel>()
            .ForMember(
                dest => dest.Description,
                opt => opt.MapFrom<DataSourceViewModelResolver>())
            .ForMember(
                dest => dest.Type,
                opt => opt.MapFrom(src => src.DataSourceType.ToString()))
            .ForMember(
                dest => dest.DataSourceTypeId,
                opt => opt.MapFrom(src => src.DataSourceType))
            .ReverseMap();
        CreateMap<DataSource, AdminDataSourceRelatedDto>();
        // DataSourceType becomes display text through GetEnumDescriptionOrName, while
        // DataSourceTypeId receives the raw enum value.
        CreateMap<AdminDataSourceRelatedDto, AdminDataSourceRelatedViewModel>()
            .ForMember(
                x => x.DataSourceType,
                opt => opt.MapFrom(x => x.DataSourceType.GetEnumDescriptionOrName())
            )
            .ForMember(
                x => x.DataSourceTypeId,
                opt => opt.MapFrom(x => x.DataSourceType)
            );
    }
}
