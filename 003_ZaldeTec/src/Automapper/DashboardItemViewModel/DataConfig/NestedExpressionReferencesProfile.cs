/*
 * Maps parent–child links between expressions to their export view and back.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig;

public class NestedExpressionReferencesProfile : Profile
{
    public NestedExpressionReferencesProfile()
    {
        CreateMap<NestedExpressionReference, NestedExpressionReferencesExportView>();
        // On import, Id, Parent and Child stay unset, so only the other members come from the view
        // and the related expressions must be attached afterwards.
        CreateMap<NestedExpressionReferencesExportView, NestedExpressionReference>()
            .ForMember(dest => dest.Id, opt => opt.Ignore()).ForMember(dest => dest.Parent, opt => opt.Ignore())
            .ForMember(dest => dest.Child, opt => opt.Ignore());
    }
}
