/*
 * Registers AutoMapper maps that turn background process entities and typed export DTOs into one
 * shared response view model, and turn export parameter DTOs into parameter entities. The four
 * generic DTO maps follow one pattern: copy the common process fields, render the parameters
 * object as text with ToString, lift the names of the exported items into a readable response
 * field, and leave File unfilled. All maps are registered when the profile is constructed, and the
 * source type passed to the mapper decides which one applies.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;
using System.Linq;

namespace ZaldeTec.Automapper
{
    public class BackgroundProcessProfile : Profile
    {
        public BackgroundProcessProfile()
        {

            // Neither entity map lists members, so only properties whose names match between
            // source and destination are copied.
            CreateMap<BackgroundProcess, BackgroundProcessResponse>();
            CreateMap<BackgroundProcessParameter, BackgroundProcessParameterResponse>();


            // ApplicationNames joins every application name with a comma and space, so
            // applications named A and B give "A, B". File is ignored, so the map leaves it unset
            // and it is not reported as an unmapped member.
            CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessResponse>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Id))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
                .ForMember(ost => ost.File, opt => opt.Ignore())
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
                .ForMember(ost => ost.ApplicationNames, opt => opt.MapFrom(ost => string.Join(", ", ost.Parameters.Applications.Select(x => x.ApplicationName))))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Status))
                .ForMember(ost => ost.Message, opt => opt.MapFrom(ost => ost.Message));

            // Same pattern as the data export map, but dashboard names are joined into
            // DashboardNames instead of application names.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessResponse>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Id))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
                .ForMember(ost => ost.File, opt => opt.Ignore())
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
                .ForMember(ost => ost.DashboardNames, opt => opt.MapFrom(ost => string.Join(", ", ost.Parameters.Dashboards.Select(x => x.DashboardName))))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Status))
                .ForMember(ost => ost.Message, opt => opt.MapFrom(ost => ost.Message));

            // A single-application export has one name, so ApplicationName is copied directly
            // rather than joined from a list.
            CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessResponse>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Id))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
                .ForMember(ost => ost.File, opt => opt.Ignore())
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
                .ForMember(ost => ost.ApplicationName, opt => opt.MapFrom(ost => ost.Parameters.ApplicationName))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Status))
                .ForMember(ost => ost.Message, opt => opt.MapFrom(ost => ost.Message));

            // The dashboard item's name is written to DashboardName, so dashboard item exports
            // reuse the field that holds a single dashboard's name.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessResponse>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Id))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
                .ForMember(ost => ost.File, opt => opt.Ignore())
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
                .ForMember(ost => ost.DashboardName, opt => opt.MapFrom(ost => ost.Parameters.DashboardItemName))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Status))
                .ForMember(ost => ost.Message, opt => opt.MapFrom(ost => ost.Message));

            // This map targets the singular BackgroundProcessParameter and relies only on matching
            // property names, unlike the two maps below, which target BackgroundProcessParameters.
            CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameter>();

            // Builds a nested ApplicationParameter from the flat ApplicationId and
            // ApplicationName; other destination members are matched by name.
            CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
                .ForMember(ost => ost.Application, opt => opt.MapFrom(ost => new ApplicationParameter { Id = ost.ApplicationId, Name = ost.ApplicationName }));

            // Builds a nested DashboardParameter from the flat DashboardId and DashboardName in
            // the same way.
            CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
                .ForMember(ost => ost.Dashboard, opt => opt.MapFrom(ost => new DashboardParameter { Id = ost.DashboardId, Name = ost.DashboardName }));

        }
    }
}
