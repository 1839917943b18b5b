/*
 * Registers AutoMapper mappings between the DataSet entity, its request and view models, and DTOs.
 * All rules are declared in the constructor, and they take effect once this profile is added to a
 * mapper configuration. Several maps either ignore DataSet's child collections or reset them to
 * empty lists, so those collections are never copied by these mappings.
 */
using AutoMapper;
using ZaldeTec.Automapper.Resolvers;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;

namespace ZaldeTec.Automapper.DataSetProfiles
{
    public sealed class DataSetProfile : Profile
    {
        public DataSetProfile()
        {
            CreateMap<DataSet, GetDataSetByIdViewModel>();
            CreateMap<DataSetField, DataSetFieldViewModel>();
            // Entity-to-entity copy. Id, CreateDate and OwnerId are ignored, so mapping onto an
            // existing DataSet keeps its identity, creation date and owner. Transformations, job
            // infos, fields and parameters are not copied from the source. Each is replaced with a
            // new empty list, so the result starts with no children.
            CreateMap<DataSet, DataSet>()
                .ForMember(
                    x => x.Id,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.CreateDate,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.DataSetTransformations,
                    opt => { opt.MapFrom(x => new List<DataSetTransformation>()); })
                 .ForMember(
                    x => x.DataTransferJobInfos,
                    opt => { opt.MapFrom(x => new List<DataTransferJobInfo>()); })
                .ForMember(
                    x => x.Fields,
                    opt => { opt.MapFrom(x => new List<DataSetField>()); })
                .ForMember(
                    x => x.Parameters,
                    opt => { opt.MapFrom(x => new List<DataSetParameter>()); })
                .ForMember(
                    x => x.OwnerId,
                    opt => { opt.Ignore(); });
            // Builds an entity from an admin request. CreateDate is ignored and the four child
            // collections start empty. Unlike the copy map above, Id and OwnerId are not ignored
            // here.
            CreateMap<CreateDataSetByAdminRequest, DataSet>()
                .ForMember(
                    x => x.CreateDate,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.DataSetTransformations,
                    opt => { opt.MapFrom(x => new List<DataSetTransformation>()); })
                .ForMember(
                    x => x.DataTransferJobInfos,
                    opt => { opt.MapFrom(x => new List<DataTransferJobInfo>()); })
                .ForMember(
                    x => x.Fields,
                    opt => { opt.MapFrom(x => new List<DataSetField>()); })
                .ForMember(
                    x => x.Parameters,
                    opt => { opt.MapFrom(x => new List<DataSetParameter>()); });
            // Transformations is always set to a new empty list, whatever the source holds.
            CreateMap<GetDataSetByIdViewModel, DataSetViewModel>()
                .ForMember(
                    x => x.Transformations,
                    opt => { opt.MapFrom(x => new List<DataSetTransformation>()); });
            // Here the collections are ignored rather than reset, unlike the maps above. Mapping a
            // view model onto a loaded DataSet therefore changes only its other members and leaves
            // its existing child lists untouched.
            CreateMap<DataSetViewModel, DataSet>()
                .ForMember(
                    x => x.CreateDate,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.DataSetTransformations,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.DataTransferJobInfos,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.Fields,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.Parameters,
                    opt => { opt.Ignore(); });
            CreateMap<DataSet, ReplaceDataSetResponse>();
            // The view model uses different member names, so Name and Id are routed to DataSetName
            // and DataSetId explicitly.
            CreateMap<DataSet, TextualDataSetTransformationsViewModel>()
              .ForMember(
                  x => x.DataSetName,
                  opt => { opt.MapFrom(x => x.Name); })
              .ForMember(
                  x => x.DataSetId,
                  opt => { opt.MapFrom(x => x.Id); })
              ;
            // Maps a page of entities to a page of view models. The items depend on the
            // DataSet-to-TextualDataSetTransformationsViewModel map declared just above.
            CreateMap<ZaldeTec.Core.Query.PagedList<DataSet>, ZaldeTec.Core.Query.PagedList<TextualDataSetTransformationsViewModel>>();

            // DataSourceType is flattened from the related DataSource. The three ETL members are
            // computed by resolver types instead of being matched by name.
            CreateMap<DataSet, DTOs.DataSetDTOs.AdminDataSetRelatedDto>()
                .ForMember(
                    x => x.DataSourceType,
                    opt => { opt.MapFrom(x => x.DataSource.DataSourceType); })
                .ForMember(
                    x => x.EtlLoadStatus,
                    opt => { opt.MapFrom<DataSetEtlLoadStatusResolver>(); })
                .ForMember(
                    x => x.EtlLoadedDateTime,
                    opt => { opt.MapFrom<DataSetEtlLoadedDateTimeResolver>(); })
                .ForMember(
                    x => x.EtlPlanedDateTime,
                    opt => { opt.MapFrom<DataSetEtlPlanedDateTimeResolver>(); })
                ;
            // One enum value feeds two members. DataSourceType gets its display text from
            // GetEnumDescriptionOrName, while DataSourceTypeId receives the enum value itself.
            CreateMap<DTOs.DataSetDTOs.AdminDataSetRelatedDto, AdminDataSetRelatedViewModel>()
                .ForMember(
                    x => x.DataSourceType,
                    opt => { opt.MapFrom(x => x.DataSourceType.GetEnumDescriptionOrName()); })
                .ForMember(
                    x => x.DataSourceTypeId,
                    opt => { opt.MapFrom(x => x.DataSourceType); })
                ;

            // The parameter, field and transformation views are ignored, so they keep the
            // destination's values after mapping.
            CreateMap<DataSet, DataSetExportView>()
                .ForMember(
                    x => x.ParameterViews,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.FieldViews,
                    opt => { opt.Ignore(); })
                .ForMember(
                    x => x.TransformationViews,
                    opt => { opt.Ignore(); });
        }
    }
}
