/*
 * Registers the AutoMapper maps used for background processes: request DTOs, which are generic
 * over an export-parameter type, become stored BackgroundProcess entities, and both entities and
 * DTOs become BackgroundProcessResponse view models. Each export kind has its own DTO type, and
 * each map reshapes that kind's parameters for the entity or the response.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    public BackgroundProcessProfile()
    {
        // Every member here is matched by name, because no member is configured.
        CreateMap<BackgroundProcess, BackgroundProcessResponse>();
        // Ignored members are left as they are on the destination, so mapping parameters onto an
        // existing response fills only the members whose names match and keeps its identity,
        // timing and status values.
        CreateMap<BackgroundProcessParameters, BackgroundProcessResponse>()
            .ForMember(m => m.Id, opt => opt.Ignore())
            .ForMember(m => m.Type, opt => opt.Ignore())
            .ForMember(m => m.User, opt => opt.Ignore())
            .ForMember(m => m.DateTimeStart, opt => opt.Ignore())
            .ForMember(m => m.DateTimeEnd, opt => opt.Ignore())
            .ForMember(m => m.Status, opt => opt.Ignore())
            .ForMember(m => m.Message, opt => opt.Ignore())
            ;

        // The flat ApplicationId and ApplicationName are wrapped in a new
        // BackgroundProcessParameters holding one ApplicationParameter, and the entity's other
        // members are matched by name.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(m => m.Parameters, opt => opt.MapFrom(ost => new BackgroundProcessParameters
            {
                Application = new ApplicationParameter()
                {
                    Id = ost.Parameters.ApplicationId,
                    Name = ost.Parameters.ApplicationName
                }
            }));

        // Each listed application is projected into an ApplicationParameter, and the results are
        // collected into a new list, so the entity keeps its input order and count.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(m => m.Parameters, opt => opt.MapFrom(ost => new BackgroundProcessParameters
            {
                Applications = new ApplicationsParameter()
                {
                    ApplicationParameters = ost.Parameters.Applications.Select(x => new ApplicationParameter()
                    {
                        Id = x.ApplicationId,
                        Name = x.ApplicationName
                    }).ToList()
                }
            }));

        // The response's Parameters holds the text from the DTO parameters' ToString(), and
        // Property shows the application's name.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>,BackgroundProcessResponse>()
            .ForMember(m => m.Id, opt => opt.MapFrom(ost => ost.Id))
            .ForMember(m => m.Type, opt => opt.MapFrom(ost => ost.Type))
            .ForMember(m => m.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
            .ForMember(m => m.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(m => m.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(m => m.Property, opt => opt.MapFrom(ost => ost.Parameters.ApplicationName))
            .ForMember(m => m.Status, opt => opt.MapFrom(ost => ost.Status))
            .ForMember(m => m.Message, opt => opt.MapFrom(ost => ost.Message))
            ;
        
        // Property takes the dashboard name; Status and Message have no rule here, so they are
        // filled only when the DTO has members with matching names.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>,BackgroundProcessResponse>()
            .ForMember(m => m.Id, opt => opt.MapFrom(ost => ost.Id))
            .ForMember(m => m.Type, opt => opt.MapFrom(ost => ost.Type))
            .ForMember(m => m.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
            .ForMember(m => m.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(m => m.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(m => m.Property, opt => opt.MapFrom(ost => ost.Parameters.DashboardName))
            ;
    }
}
