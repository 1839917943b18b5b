/*
 * Registers AutoMapper maps both ways between dimension filter relationships and their export
 * view; neither direction ignores a member, so every property matched by name is copied.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class DimensionFilterRelationshipProfile : Profile
    {
        public DimensionFilterRelationshipProfile()
        {
            CreateMap<DimensionFilterRelationship, DimensionFilterRelationshipExportView>();
            CreateMap<DimensionFilterRelationshipExportView, DimensionFilterRelationship>();
        }
    }
}
