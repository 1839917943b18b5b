/*
 * Registers two-way AutoMapper maps between bookmark action entities and their export views; each
 * direction copies members matching by name, with no member excluded.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application.AppExportModels;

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
