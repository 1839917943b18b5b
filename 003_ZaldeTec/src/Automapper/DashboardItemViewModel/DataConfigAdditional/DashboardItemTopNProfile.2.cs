/*
 * Registers two-way AutoMapper maps between DashboardItemTopN and its export view, with members
 * matched by name.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class DashboardItemTopNProfile : Profile
{
    public DashboardItemTopNProfile()
    {
        // Export leaves the view's Id unset, while the reverse map ignores nothing.
        CreateMap<DashboardItemTopN, DashboardItemTopNExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());


        CreateMap<DashboardItemTopNExportView, DashboardItemTopN>();
    }
}
