/*
 * Registers AutoMapper mappings between data set entities, request and response objects, DTOs and
 * view models, so callers can convert them through an IMapper. Most maps copy same-named members
 * by convention and only spell out the members that need special handling. Special members are
 * ignored, reset to new empty lists or computed by resolver classes. Admin list data takes two
 * steps: the entity maps to AdminDataSetRelatedDto, and that DTO then maps to its view model.
 */
using System.Collections.Generic;
using AutoMapper;
using ZaldeTec.Automapper.Resolvers;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Query;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;
using ZaldeTec.ViewModels.DataSet.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetProfile : Profile
{
    public DataSetProfile()
    {
        CreateMap<DataSet, GetDataSetByIdViewModel>();
        CreateMap<DataSetField, DataSetFieldViewModel>();
        // Copying one entity onto another leaves the target's Id, CreateDate, OwnerId and Owner
        // alone. Every child collection on the copy becomes a new empty list, so none of the
        // source's child rows are carried over.
        CreateMap<DataSet, DataSet>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.CreateDate, opt => opt.Ignore())
            .ForMember(x => x.DataSetTransformations, opt => opt.MapFrom(x => new List<DataSetTransformation>()))
            .ForMember(x => x.DataTransferJobInfos, opt => opt.MapFrom(x => new List<DataTransferJobInfo>()))
            .ForMember(x => x.ApplicationDataSets, opt => opt.MapFrom(x => new List<ApplicationDataSet>()))
            .ForMember(x => x.Fields, opt => opt.MapFrom(x => new List<DataSetField>()))
            .ForMember(x => x.Parameters, opt => opt.MapFrom(x => new List<DataSetParameter>()))
            .ForMember(x => x.OwnerId, opt => opt.Ignore())
            .ForMember(x => x.Owner, opt => opt.Ignore());

        // Id is not ignored, so it is copied from the request. CreateDate is left unset, and the
        // four listed collections start empty.
        CreateMap<CreateDataSetByAdminRequest, DataSet>()
            .ForMember(x => x.CreateDate, opt => opt.Ignore())
            .ForMember(x => x.DataSetTransformations, opt => opt.MapFrom(x => new List<DataSetTransformation>()))
            .ForMember(x => x.DataTransferJobInfos, opt => opt.MapFrom(x => new List<DataTransferJobInfo>()))
            .ForMember(x => x.Fields, opt => opt.MapFrom(x => new List<DataSetField>()))
            .ForMember(x => x.Parameters, opt => opt.MapFrom(x => new List<DataSetParameter>()));

        // Transformations is always a new empty list, whatever the source holds.
        CreateMap<GetDataSetByIdViewModel, DataSetViewModel>()
            .ForMember(x => x.Transformations,
                opt => opt.MapFrom(x => new List<DataSetTransformation>()));

        // Mapping onto an existing entity keeps its CreateDate and its child collections, because
        // these members are ignored.
        CreateMap<DataSetViewModel, DataSet>()
            .ForMember(x => x.CreateDate, opt => opt.Ignore())
            .ForMember(x => x.DataSetTransformations, opt => opt.Ignore())
            .ForMember(x => x.DataTransferJobInfos, opt => opt.Ignore())
            .ForMember(x => x.Fields, opt => opt.Ignore())
            .ForMember(x => x.Parameters, opt => opt.Ignore());

        CreateMap<DataSet, ReplaceDataSetResponse>();

        CreateMap<DataSet, TextualDataSetTransformationsViewModel>()
            .ForMember(x => x.DataSetName,
                opt => opt.MapFrom(x => x.Name))
            .ForMember(x => x.DataSetId,
                opt => opt.MapFrom(x => x.Id));

        // Each item in the page is converted with the DataSet to
        // TextualDataSetTransformationsViewModel map registered above.
        CreateMap<PagedList<DataSet>, PagedList<TextualDataSetTransformationsViewModel>>();

        // DataSourceType is read through the DataSource navigation. The three ETL members are
        // computed by resolver classes rather than copied.
        CreateMap<DataSet, AdminDataSetRelatedDto>()
            .ForMember(x => x.DataSourceType,
                opt => opt.MapFrom(x => x.DataSource.DataSourceType))
            .ForMember(x => x.EtlLoadStatus,
                opt => opt.MapFrom<DataSetEtlLoadStatusResolver>())
            .ForMember(x => x.EtlLoadedDateTime,
                opt => opt.MapFrom<DataSetEtlLoadedDateTimeResolver>())
            .ForMember(x => x.EtlPlanedDateTime,
                opt => opt.MapFrom<DataSetEtlPlanedDateTimeResolver>());

        // The same enum fills two members: DataSourceType gets its description or name as text,
        // and DataSourceTypeId gets the enum value itself.
        CreateMap<AdminDataSetRelatedDto, AdminDataSetRelatedViewModel>()
            .ForMember(x => x.DataSourceType,
                opt => opt.MapFrom(x => x.DataSourceType.GetEnumDescriptionOrName()))
            .ForMember(x => x.DataSourceTypeId,
                opt => opt.MapFrom(x => x.DataSourceType));

        // Parameter, field and transformation views are left unset by this map.
        CreateMap<DataSet, DataSetExportView>()
            .ForMember(x => x.ParameterViews, opt => opt.Ignore())
            .ForMember(x => x.FieldViews, opt => opt.Ignore())
            .ForMember(x => x.TransformationViews, opt => opt.Ignore());
    }
}
