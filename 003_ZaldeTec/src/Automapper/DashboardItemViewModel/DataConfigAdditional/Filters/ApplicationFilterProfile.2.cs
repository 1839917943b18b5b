/*
 * Registers AutoMapper maps between application filters and their export view for export and
 * import.
 */
using AutoMapper;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class ApplicationFilterProfile : Profile
    {
        public ApplicationFilterProfile()
        {
            CreateMap<ApplicationFilter, ApplicationFilterExportView>();
            // Import skips Id, so a filter built from an export view keeps its own Id value.
            CreateMap<ApplicationFilterExportView,ApplicationFilter>()
                .ForMember(dest => dest.Id, opt => opt.Ignore());
        }
    }
}
