/*
 * AutoMapper maps converting dimension filters to and from their export view, with Id ignored
 * either way.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.ViewModels.Application.AppExportModels;

namespace ZaldeTec.Automapper.DashboardItemViewModel.DataConfigAdditional.Filters
{
    public class DimensionFilterProfile : Profile
    {
        public DimensionFilterProfile()
        {
            CreateMap<DimensionFilter, DimensionFilterExportView>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

            // DataSetField is also ignored on import, so the mapped entity keeps whatever
            // DataSetField it had.
            CreateMap<DimensionFilterExportView, DimensionFilter>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.DataSetField, opt => opt.Ignore());
        }
    }
}
