/*
 * Configures AutoMapper to turn both DataSource and DataSet entities into one SourceableViewModel
 * shape, so either kind can appear in the same list. Each map stamps a fixed SourceableType value,
 * which lets callers tell the origin after mapping. Fields the other kind lacks are filled with
 * null.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Etl.Sourceable;

namespace ZaldeTec.Automapper;

public sealed class SourceableProfile : Profile
{
    public SourceableProfile()
    {
        // OwnerName is always null here rather than read from the entity, so any owner display
        // name has to be set after mapping. IsDirect is also null for data sources, and UpdateDate
        // feeds DateModified.
        CreateMap<DataSource, SourceableViewModel>()
            .ForMember(s => s.Id, opt => opt.MapFrom(d => d.Id))
            .ForMember(s => s.SourceableType, opt => opt.MapFrom(_ => SourceableType.DataSource))
            .ForMember(s => s.Name, opt => opt.MapFrom(d => d.Name))
            .ForMember(s => s.Description, opt => opt.MapFrom(d => d.Description))
            .ForMember(s => s.OwnerId, opt => opt.MapFrom(d => d.OwnerId))
            .ForMember(s => s.OwnerName, opt => opt.MapFrom(_ => (string?)null))
            .ForMember(s => s.DateCreated, opt => opt.MapFrom(d => d.CreateDate))
            .ForMember(s => s.DateModified, opt => opt.MapFrom(d => d.UpdateDate))
            .ForMember(s => s.DatasourceType, opt => opt.MapFrom(d => d.DataSourceType))
            .ForMember(s => s.DatasourceCategory, opt => opt.MapFrom(d => d.Category))
            .ForMember(s => s.IsDirect, opt => opt.MapFrom(_ => (bool?)null));

        // Datasets carry no data source type, type id or category, so these are forced to null.
        // IsDirect and DateModified are copied from the DataSet itself.
        CreateMap<DataSet, SourceableViewModel>()
            .ForMember(s => s.Id, opt => opt.MapFrom(d => d.Id))
            .ForMember(s => s.SourceableType, opt => opt.MapFrom(_ => SourceableType.Dataset))
            .ForMember(s => s.Name, opt => opt.MapFrom(d => d.Name))
            .ForMember(s => s.Description, opt => opt.MapFrom(d => d.Description))
            .ForMember(s => s.OwnerId, opt => opt.MapFrom(d => d.OwnerId))
            .ForMember(s => s.OwnerName, opt => opt.MapFrom(_ => (string?)null))
            .ForMember(s => s.DateCreated, opt => opt.MapFrom(d => d.CreateDate))
            .ForMember(s => s.DateModified, opt => opt.MapFrom(d => d.DateModified))
            .ForMember(s => s.DatasourceType, opt => opt.MapFrom(_ => (Core.Enums.DataSourceType?)null))
            .ForMember(s => s.DatasourceTypeId, opt => opt.MapFrom(_ => (int?)null))
            .ForMember(s => s.DatasourceCategory, opt => opt.MapFrom(_ => (Core.Enums.DataSourceCategory?)null))
            .ForMember(s => s.IsDirect, opt => opt.MapFrom(s => s.IsDirect));
    }
}
