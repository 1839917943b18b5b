/*
 * Sets up the AutoMapper maps for DataSetTransformation: an entity-to-entity copy, maps from admin
 * requests and view models, and both directions between the entity and its export view. Requests
 * and view models store the transformation type as its name text. The import from an export view
 * routes the parameters through DataSetTransformationResolver, which also fills in column aliases.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetTransformationProfile : Profile
{
    public DataSetTransformationProfile()
    {
        // The destination keeps its own Id and EtlTableId, so copying onto an existing row or a
        // new row keeps its keys.
        CreateMap<DataSetTransformation, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        CreateMap<DataSetTransformation_ByAdminRequest, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.TransformType, opt => opt.MapFrom(x => x.TransformationType.ToString()))
            .ForMember(x => x.TransformationTyped, opt => opt.MapFrom(x => x.TransformationParams));
        CreateMap<DataSetTransformationViewModel, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            // The entity keeps the type as text and the parameters as TransformationTyped (as the
            // update path of DataSetsService stores them); by name they matched nothing.
            .ForMember(x => x.TransformType, opt => opt.MapFrom(x => x.TransformationType.ToString()))
            .ForMember(x => x.TransformationTyped, opt => opt.MapFrom(x => x.TransformationParams ?? new TransformParameters()));
        // Copies members by name from the admin parameter type.
        CreateMap<TransformParameters_ByAdminRequest, TransformParameters>();
        // Id, EtlTableId and OwnerId are left for the caller to set on the imported entity.
        CreateMap<DataSetTransformationExportView, DataSetTransformation>()
            .ForMember(x => x.TransformationTyped, opt => opt.MapFrom<DataSetTransformationResolver>())
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore())
            .ForMember(x => x.OwnerId, opt => opt.Ignore());

        // TransformationTyped leaves under the name Transformation, which the resolver reads back
        // on import.
        CreateMap<DataSetTransformation, DataSetTransformationExportView>()
            .ForMember(x => x.Transformation, opt => opt.MapFrom(x => x.TransformationTyped));
    }
}

public sealed class DataSetTransformationResolver : IValueResolver<
    DataSetTransformationExportView,
    DataSetTransformation,
    TransformParameters>
{
    public TransformParameters Resolve(
        DataSetTransformationExportView source,
        DataSetTransformation destination,
        TransformParameters? destMember,
        ResolutionContext context)
    {
        // A missing Transformation becomes an empty TransformParameters, so the entity never holds
        // null parameters.
        destination.TransformationTyped = source.Transformation ?? new TransformParameters();

        if (IsNeedUpdateColumnAliases(destination.TransformationTyped))
        {
            // This assigns the same array, not a copy; for example, 3 names and 1 alias leave
            // aliases equal to those 3 names.
            destination.TransformationTyped.ColumnAliases = destination.TransformationTyped.ColumnNames;
        }

        return destination.TransformationTyped;
    }

    /// <summary>
    /// Null names give false; null aliases count as 0, so 2 names with no aliases give true.
    /// </summary>
    private static bool IsNeedUpdateColumnAliases(TransformParameters transform)
    {
        if (transform.ColumnNames == null)
        {
            return false;
        }

        var countColumnNames = transform.ColumnNames.Length;
        var countColumnAliases = transform.ColumnAliases == null
            ? 0
            : transform.ColumnAliases.Length;

        return countColumnNames != countColumnAliases;
    }
}
