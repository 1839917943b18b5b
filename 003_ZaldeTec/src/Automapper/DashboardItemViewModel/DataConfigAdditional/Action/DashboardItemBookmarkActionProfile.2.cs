/*
 * Registers AutoMapper maps both ways between bookmark actions and their export view, with no
 * member ignored, so every property matched by name is copied.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Action
{
    public sealed class DashboardItemBookmarkActionProfile : Profile
    {
        public DashboardItemBookmarkActionProfile()
        {
            CreateMap<DashboardItemBookmarkAction, DashboardItemBookmarkActionExportView>();
            CreateMap<DashboardItemBookmarkActionExportView, DashboardItemBookmarkAction>();
        }
    }
}
