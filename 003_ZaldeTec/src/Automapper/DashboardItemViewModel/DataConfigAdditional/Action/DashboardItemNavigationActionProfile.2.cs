/*
 * Registers AutoMapper maps both ways between navigation actions and their export view; nothing is
 * ignored, so every property matched by name copies in both directions.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;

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
