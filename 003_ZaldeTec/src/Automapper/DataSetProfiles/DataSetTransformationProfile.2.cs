/*
 * Registers AutoMapper maps between data set transformation entities, admin requests, view models
 * and export views. Maps onto an existing transformation leave its Id untouched, and some also
 * keep EtlTableId and OwnerId. Importing an export view fills TransformationTyped through
 * DataSetTransformationResolver. Exporting copies TransformationTyped into the view's
 * Transformation field.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;
using DataSetTransformation = ZaldeTec.Models.DataSetTransformation;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetTransformationProfile : Profile
{
    public DataSetTransformationProfile()
    {
        // Do not allow auto mapping Id & Source Table
        CreateMap<Models.DataSetTransformation, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore());

        // Admin requests and view models can update the transformation's fields but cannot
        // overwrite its Id.
        CreateMap<DataSetTransformation_ByAdminRequest, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore());

        CreateMap<DataSetTransformationViewModel, DataSetTransformation>()
            .ForMember(x => x.Id, opt => opt.Ignore());

        CreateMap<TransformParameters_ByAdminRequest, TransformParameters>();
        // Importing an exported transformation: the resolver builds TransformationTyped, and Id,
        // EtlTableId and OwnerId keep the destination's own values.
        CreateMap<DataSetTransformationExportView, Models.DataSetTransformation>()
            .ForMember(x => x.TransformationTyped, opt => opt.MapFrom<DataSetTransformationResolver>())
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ForMember(x => x.EtlTableId, opt => opt.Ignore())
            .ForMember(x => x.OwnerId, opt => opt.Ignore());

        CreateMap<DataSetTransformation, DataSetTransformationExportView>()
            .ForMember(x => x.Transformation, opt => opt.MapFrom(x => x.TransformationTyped));
    }
}
