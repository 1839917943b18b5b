/*
 * Registers AutoMapper maps that turn platform entities into EntityReference items, and that build
 * ConnectedResources summaries of what each entity is linked to. Most reference maps copy members
 * whose names match. The transformation map and the application-data-set map point at the linked
 * data set instead. The ConnectedResources maps fill their collections from entity collections
 * that these element maps can convert.
 */
using System.Linq;
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.RulesDTOs;
using ZaldeTec.SerializationTypes.Admin.Related;
using Directory = ZaldeTec.Database.Entities.Directory;

namespace ZaldeTec.Automapper;

public sealed class RelatedEntitiesProfile : Profile
{
    public RelatedEntitiesProfile()
    {
        CreateMap<DataSet, EntityReference>();

        CreateMap<Dashboard, EntityReference>();

        CreateMap<Visualization, EntityReference>();

        CreateMap<Directory, EntityReference>();

        CreateMap<Application, EntityReference>();

        CreateMap<DataSource, EntityReference>();

        CreateMap<RuleAssociatedDto, EntityReference>();


        // A transformation is listed by the data set it targets, read through TransformationTyped,
        // not by its own id or name.
        CreateMap<DataSetTransformation, EntityReference>()
            .ForMember(
                dest => dest.Id,
                opt => opt.MapFrom(src => src.TransformationTyped.TargetDataSetId))
            .ForMember(
                dest => dest.Name,
                opt => opt.MapFrom(src => src.TransformationTyped.TargetDataSetName));

        // The join row stands for its data set. Id comes from the foreign key and Name from the
        // DataSet navigation, so Name is filled only when that navigation is loaded.
        CreateMap<ApplicationDataSet, EntityReference>()
            .ForMember(
                dest => dest.Id,
                opt => opt.MapFrom(src => src.DataSetId))
            .ForMember(
                dest => dest.Name,
                opt => opt.MapFrom(src => src.DataSet.Name));


        CreateMap<Directory, ConnectedResources>();

        CreateMap<DataSource, ConnectedResources>();

        // An application's linked data sets come from its ApplicationDataSets join rows, each
        // converted by the map above.
        CreateMap<Application, ConnectedResources>()
            .ForMember(
                dest => dest.DataSets, 
                opt => opt.MapFrom(src => src.ApplicationDataSets));

        // A dashboard holds a single Application, so it is wrapped in a one-element array to fill
        // the Applications collection.
        CreateMap<Dashboard, ConnectedResources>()
            .ForMember(
                dest => dest.Applications, 
                opt => opt.MapFrom(src => new[] { src.Application }));

        // Transformations are split by TransformType, lowercased and compared with the lowercased
        // enum member name. So "Join" and "JOIN" both go to JoinedDataSets, and types other than
        // JOIN or UNION appear in neither list.
        CreateMap<DataSet, ConnectedResources>()
            .ForMember(
                dest => dest.JoinedDataSets, 
                opt => opt.MapFrom(src => 
                    src.DataSetTransformations.Where(p => 
                        p.TransformType.ToLower() == nameof(Services.EtlTransformType.JOIN).ToLower()).ToList()))
            .ForMember(
                dest => dest.UnionedDataSets, 
                opt => opt.MapFrom(src => 
                    src.DataSetTransformations.Where(p => 
                        p.TransformType.ToLower() == nameof(Services.EtlTransformType.UNION).ToLower()).ToList()));
    }
}
