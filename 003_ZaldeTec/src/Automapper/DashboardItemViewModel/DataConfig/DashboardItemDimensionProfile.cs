/*
 * Maps dashboard item dimensions between the database entity and its export view in both
 * directions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfig
{
    public class DashboardItemDimensionProfile : Profile
    {
        public DashboardItemDimensionProfile()
        {
            CreateMap<DashboardItemDimensionExportView, DashboardItemDimension>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<DashboardItemDimension, DashboardItemDimensionExportView>();
        }
    }
}
