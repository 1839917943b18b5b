/*
 * Registers two-way AutoMapper maps between NavigationAction entities and navigation action export
 * views, copying same-named members in each direction with no exclusions.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Action
{
    public sealed class DashboardItemNavigationActionProfile : Profile
    {
        public DashboardItemNavigationActionProfile()
        {
            CreateMap<NavigationAction, DashboardItemNavigationActionExportView>();
            CreateMap<DashboardItemNavigationActionExportView, NavigationAction>();
        }
    }
}
