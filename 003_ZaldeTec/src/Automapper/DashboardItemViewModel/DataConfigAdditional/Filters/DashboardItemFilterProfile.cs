/*
 * AutoMapper maps converting dashboard item filters to and from their export view, dropping the
 * key in both directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class DashboardItemFilterProfile : Profile
    {
        public DashboardItemFilterProfile()
        {
            CreateMap<DashboardItemFilter, DashboardItemFilterExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

            // On import the DashboardItem reference is also ignored, so the map leaves whatever
            // value the entity already had.
            CreateMap<DashboardItemFilterExportView, DashboardItemFilter>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.DashboardItem, opt => opt.Ignore());
        }
    }
}
