/*
 * Registers AutoMapper maps in both directions between the dashboard item layout entity and its
 * view model, and between the entity and its export model.
 */
using AutoMapper;
using ZaldeTec.Database.Entities;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.Automapper;

public class DashboardItemLayoutProfile : Profile
{
    public DashboardItemLayoutProfile()
    {
        // The view model nests X and Y inside Position. ReverseMap alone would not split that
        // object back out, so ForPath copies Position.X and Position.Y onto the entity's own X and
        // Y.
        CreateMap<DashboardItemLayout, DashboardItemLayoutViewModel>()
            .ForMember(dest => dest.Position, opt => opt.MapFrom(src =>
                new DashboardItemLayoutPositionViewModel
                {
                    X = src.X,
                    Y = src.Y
                }))
            .ReverseMap()
            .ForPath(dest => dest.X, opt => opt.MapFrom(src => src.Position.X))
            .ForPath(dest => dest.Y, opt => opt.MapFrom(src => src.Position.Y));

        // The export view maps by matching member names both ways.
        CreateMap<DashboardItemLayout, DashboardItemLayoutExportView>().ReverseMap();
    }
}
