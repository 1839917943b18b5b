/*
 * Registers AutoMapper maps that turn each export request DTO into a BackgroundProcessParameters,
 * packing the DTO's id and name fields into the nested parameter object that matches the export
 * kind.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Models.BackgroundProcesses;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    /// <summary>
    /// Maps are declared once here and take effect when AutoMapper loads this profile.
    /// </summary>
    public BackgroundProcessProfile()
    {          
        // For example, ApplicationId 5 and ApplicationName "Sales" yield ApplicationParameter with
        // Id 5 and Name "Sales".
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dst => dst.ApplicationParameter, opt => opt.MapFrom(ost => new ApplicationParameter {
                Id = ost.ApplicationId,
                Name = ost.ApplicationName
            }));

        // The dashboard id and name go into DashboardParameter.
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dst => dst.DashboardParameter, opt => opt.MapFrom(ost => new DashboardParameter {
                Id = ost.DashboardId,
                Name = ost.DashboardName
            }));

        // The dashboard item id and name go into DashboardItemParameter.
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dst => dst.DashboardItemParameter, opt => opt.MapFrom(ost => new DashboardItemParameter {
                Id = ost.DashboardItemId,
                Name = ost.DashboardItemName
            }));

        // Each entry in Applications becomes one ApplicationParameter, in the same order, and an
        // empty list gives an empty ApplicationParameters list.
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dst => dst.ApplicationsParameter, opt => opt.MapFrom(ost => new ApplicationsParameter {
                ApplicationParameters = ost.Applications.Select(x => new ApplicationParameter {
                    Id = x.ApplicationId,
                    Name = x.ApplicationName
                }).ToList()
            }));
    }
}
