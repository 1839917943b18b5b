/*
 * Registers two-way AutoMapper maps between DashboardItemSort and DashboardItemSortExportView,
 * copying members by matching names with no custom rules in either direction.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public sealed class DashboardItemSortProfile : Profile
{
    public DashboardItemSortProfile()
    {
        CreateMap<DashboardItemSort, DashboardItemSortExportView>();
        CreateMap<DashboardItemSortExportView, DashboardItemSort>();
    }

}
