/*
 * Sets up AutoMapper conversions both ways between the sort entity and its export view, so sort
 * settings can be exported and read back.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application.AppExportModels;
namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional
{
    public sealed class DashboardItemSortProfile : Profile
    {
        public DashboardItemSortProfile()
        {
            CreateMap<DashboardItemSort, DashboardItemSortExportView>();
            // The reverse map lets imported export views become entities again.
            CreateMap<DashboardItemSortExportView, DashboardItemSort>();
        }
    }
}
