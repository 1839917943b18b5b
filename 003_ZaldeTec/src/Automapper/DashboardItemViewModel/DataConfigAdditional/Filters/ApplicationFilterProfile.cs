/*
 * Maps application filters between the database entity and the export view in both directions; the
 * alias makes ApplicationFilter refer to the database entity type.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Application;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class ApplicationFilterProfile : Profile
    {
        public ApplicationFilterProfile()
        {
            CreateMap<ApplicationFilter, ApplicationFilterExportView>();
            CreateMap<ApplicationFilterExportView, ApplicationFilter>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
