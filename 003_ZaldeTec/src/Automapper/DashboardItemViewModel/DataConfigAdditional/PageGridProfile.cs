/*
 * Maps the page grid database model to its export view and back, with members matched by name.
 */
using AutoMapper;
using ZaldeTec.Database.Models.GraphConfigs;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional;

public class PageGridProfile : Profile
{
    [Obsolete("Obsolete")]
    public PageGridProfile()
    {
        CreateMap<PageGrid, PageGridExportView>();
        // This is a separate CreateMap rather than ReverseMap, so this direction can be configured
        // on its own.
        CreateMap<PageGridExportView, PageGrid>();
    }
}
