/*
 * Registers two AutoMapper maps that turn export request DTOs into the shared
 * BackgroundProcessParameters entity. A PDF dashboard-item export fills the DashboardItem member,
 * and an application data export fills the Applications member.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    public BackgroundProcessProfile()
    {
        // The flat dashboard item id and name are wrapped in a new DashboardItemParameter, while
        // other destination members rely on AutoMapper's default name matching.
        _ = CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(
                dest => dest.DashboardItem,
                opt => opt.MapFrom(ost => new DashboardItemParameter
                {
                    Id = ost.DashboardItemId,
                    Name = ost.DashboardItemName
                }))
            ;

        // Each source application becomes one ApplicationParameter, in the same order, collected
        // into a new list.
        _ = CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(
                dest => dest.Applications,
                opt => opt.MapFrom(ost => new ApplicationsParameter
                {
                    ApplicationParameters = ost.Applications.Select(x => new ApplicationParameter
                    {
                        Id = x.ApplicationId,
                        Name = x.ApplicationName
                    }).ToList()
                }))
            ;
    }
}
