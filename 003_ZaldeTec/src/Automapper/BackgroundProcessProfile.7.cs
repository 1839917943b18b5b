/*
 * Registers AutoMapper maps that turn three kinds of generic background-process DTOs (PDF
 * dashboard export, PDF dashboard item export and application data export) into one
 * BackgroundProcessResponse view model. Each map copies the shared fields, flattens Parameters to
 * the string its ToString returns, and lifts one parameter-specific value into its own display
 * field.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportApplicationToMicrosoft;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    /// <summary>
    /// AutoMapper runs this constructor when the profile is added to a configuration, so the maps
    /// exist only after that configuration is built.
    /// </summary>
    public BackgroundProcessProfile()
    {
        // Each closed generic source type gets its own map, so the DTO's parameter type picks
        // which display field is filled; here only DashboardName.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.DashboardName, opt => opt.MapFrom(ost => ost.Parameters.DashboardName))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

        // Same shape as the dashboard map, but DashboardItemName is filled and DashboardName is
        // not mapped by any member here.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.DashboardItemName, opt => opt.MapFrom(ost => ost.Parameters.DashboardItemName))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));

        // ApplicationNames joins each application's name with a comma and space, so applications
        // named A and B give "A, B" and an empty list gives an empty string.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.ApplicationNames, opt => opt.MapFrom(ost => string.Join(", ", ost.Parameters.Applications.Select(x => x.ApplicationName))))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Status))
           .ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Message));
    }
}
