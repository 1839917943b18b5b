/*
 * Maps nested-expression reference entities to their export view and back.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;
using NestedExpressionReference = ZaldeTec.Database.Entities.DataConfigs.NestedExpressionReference;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig;

public class NestedExpressionReferencesProfile : Profile
{
    public NestedExpressionReferencesProfile()
    {
        CreateMap<NestedExpressionReference, NestedExpressionReferencesExportView>();
        // On import, Id, Parent and Child are skipped, so the entity's existing values for them
        // stay unchanged; other members are copied by matching name.
        CreateMap<NestedExpressionReferencesExportView, NestedExpressionReference>()
             .ForMember(dest => dest.Id, opt => opt.Ignore())
            .ForMember(dest => dest.Parent, opt => opt.Ignore())
            .ForMember(dest => dest.Child, opt => opt.Ignore());
    }
}
