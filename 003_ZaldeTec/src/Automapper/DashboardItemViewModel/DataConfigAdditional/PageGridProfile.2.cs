/*
 * Maps PageGrid to PageGridExportView and back as two separate one-way maps, both matching members
 * by name.
 */
using System;
using AutoMapper;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class PageGridProfile : Profile
{
    /// <summary>
    /// Marked obsolete, so code that constructs this profile directly gets a compiler warning.
    /// </summary>
    [Obsolete("Obsolete")]
    public PageGridProfile()
    {
        CreateMap<PageGrid, PageGridExportView>();
        CreateMap<PageGridExportView, PageGrid>();
    }
}
