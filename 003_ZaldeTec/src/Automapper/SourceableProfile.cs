/*
 * Maps both DataSource and DataSet entities onto the single SourceableViewModel shape, so either
 * kind can be shown in one combined list. Each map stamps a fixed SourceableType value to mark
 * which entity the row came from. Members that exist on only one entity kind are explicitly set to
 * null for the other kind. OwnerName is null in both maps, so it is left for later code to fill
 * in.
 */
using AutoMapper;
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Etl.Sourceable;

namespace ZaldeTec.Automapper;

/// <summary>
/// Source 포맷 통일 프로파일
/// </summary>
public sealed class SourceableProfile : Profile
{
  /// <summary>
  /// AutoMapper runs this constructor when the profile is registered, and both maps are built only
  /// here.
  /// </summary>
  public SourceableProfile()
  {
    // For a data source, UpdateDate becomes DateModified and IsDirect stays null, because IsDirect
    // is only taken from datasets.
    _ = CreateMap<DataSource, SourceableViewModel>()
      .ForMember(s => s.Id, opt => opt.MapFrom(d => d.Id))
      .ForMember(s => s.SourceableType, opt => opt.MapFrom(_ => SourceableType.DataSource))
      .ForMember(s => s.Name, opt => opt.MapFrom(d => d.Name))
      .ForMember(s => s.Description, opt => opt.MapFrom(d => d.Description))
      .ForMember(s => s.OwnerId, opt => opt.MapFrom(d => d.OwnerId))
      .ForMember(s => s.OwnerName, opt => opt.MapFrom(_ => (string)null))
      .ForMember(s => s.DateCreated, opt => opt.MapFrom(d => d.CreateDate))
      .ForMember(s => s.DateModified, opt => opt.MapFrom(d => d.UpdateDate))
      .ForMember(s => s.DatasourceType, opt => opt.MapFrom(d => d.DataSourceType))
      .ForMember(s => s.DatasourceCategory, opt => opt.MapFrom(d => d.Category))
      .ForMember(s => s.IsDirect, opt => opt.MapFrom(_ => (bool?)null))
      .ForMember(s => s.DatasetCreationRestriction, opt => opt.MapFrom(d => d.DatasetCreationRestrictionType));
    // For a dataset, the three data-source-only members and DatasetCreationRestriction are forced
    // to null, while IsDirect is copied from the entity.
    _ = CreateMap<DataSet, SourceableViewModel>()
      .ForMember(s => s.Id, opt => opt.MapFrom(d => d.Id))
      .ForMember(s => s.SourceableType, opt => opt.MapFrom(_ => SourceableType.Dataset))
      .ForMember(s => s.Name, opt => opt.MapFrom(d => d.Name))
      .ForMember(s => s.Description, opt => opt.MapFrom(d => d.Description))
      .ForMember(s => s.OwnerId, opt => opt.MapFrom(d => d.OwnerId))
      .ForMember(s => s.OwnerName, opt => opt.MapFrom(_ => (string)null))
      .ForMember(s => s.DateCreated, opt => opt.MapFrom(d => d.CreateDate))
      .ForMember(s => s.DateModified, opt => opt.MapFrom(d => d.DateModified))
      .ForMember(s => s.DatasourceType, opt => opt.MapFrom(_ => (DataSourceType?)null))
      .ForMember(s => s.DatasourceTypeId, opt => opt.MapFrom(_ => (int?)null))
      .ForMember(s => s.DatasourceCategory, opt => opt.MapFrom(_ => (DataSourceCategory?)null))
      .ForMember(s => s.IsDirect, opt => opt.MapFrom(s => s.IsDirect))
      .ForMember(s => s.DatasetCreationRestriction, opt => opt.MapFrom(_ => (Database.Models.Enums.DatasetCreationRestriction?)null));
  }
}
