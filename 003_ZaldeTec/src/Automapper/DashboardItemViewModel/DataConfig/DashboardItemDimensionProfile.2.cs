/*
 * Registers AutoMapper maps both ways between a dashboard item dimension entity and its export
 * view, so dimensions can be exported and imported.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public class DashboardItemDimensionProfile : Profile
    {
        public DashboardItemDimensionProfile()
        {
            // On import the entity Id is skipped, so it never takes its value from the export
            // view.
            CreateMap<DashboardItemDimensionExportView, DashboardItemDimension>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<DashboardItemDimension, DashboardItemDimensionExportView>();
        }
    }
}
