/*
 * Maps links between expressions and applications to their export view and back, with the import
 * direction copying only a subset of members.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig;

public class ExpressionApplicationReferenceProfile : Profile
{
    public ExpressionApplicationReferenceProfile()
    {
        CreateMap<ExpressionApplicationReference, ExpressionApplicationReferenceExportView>();
        // On import, Id, both foreign keys and both navigation properties keep their defaults, so
        // the links must be assigned after mapping.
        CreateMap<ExpressionApplicationReferenceExportView, ExpressionApplicationReference>()
            .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.Application, opt => opt.Ignore())
            .ForMember(dest => dest.ApplicationId, opt => opt.Ignore())
            .ForMember(dest => dest.Expression, opt => opt.Ignore())
            .ForMember(dest => dest.ExpressionId, opt => opt.Ignore());
    }
}
