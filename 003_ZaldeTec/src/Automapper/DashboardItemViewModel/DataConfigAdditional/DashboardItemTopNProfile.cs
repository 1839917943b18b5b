/*
 * Sets up AutoMapper conversions both ways between the top-N entity and its export view.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional
{
    public class DashboardItemTopNProfile : Profile
    {
        public DashboardItemTopNProfile()
        {
            CreateMap<DashboardItemTopN, DashboardItemTopNExportView>()
               .ForMember(dest => dest.Id, opt => opt.Ignore());
            CreateMap<DashboardItemTopNExportView, DashboardItemTopN >();
        }
    }
}
