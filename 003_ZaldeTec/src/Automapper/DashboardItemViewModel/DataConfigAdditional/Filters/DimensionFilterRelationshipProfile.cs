/*
 * Registers two-way AutoMapper maps between dimension filter relationship entities and their
 * export views, copying same-named members in both directions with nothing ignored.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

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
