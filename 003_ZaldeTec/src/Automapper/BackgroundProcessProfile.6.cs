/*
 * Defines AutoMapper conversions from generic background-process DTOs, each with a different
 * export parameter payload, into the BackgroundProcess model, plus a response conversion for
 * application PDF exports. Each DTO-to-BackgroundProcess map builds Parameters as a new
 * BackgroundProcessParameters that fills only the section matching its payload. Members not
 * configured here are left to AutoMapper's same-name convention. The maps are registered in the
 * constructor, so this profile must be added to the mapper configuration before any Map call uses
 * these type pairs.
 */
using System.Linq;
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.BackgroundProcesses;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper
{
    /// <summary>
    /// Holds no state of its own; all behaviour lives in the map definitions registered in its
    /// constructor.
    /// </summary>
    public class BackgroundProcessProfile : Profile
    {
        public BackgroundProcessProfile()
        { 
            // Dashboard PDF export: a DTO whose Parameters carry DashboardId 7 and DashboardName
            // "Sales" becomes Parameters.Dashboard with Id 7 and Name "Sales". Application and
            // Applications are not assigned by this map.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(v => v.Parameters, opt => opt.MapFrom(ost => 
                                                                    new BackgroundProcessParameters()
                                                                    {
                                                                        Dashboard = new DashboardParameter()
                                                                        { 
                                                                            Id = ost.Parameters.DashboardId,
                                                                            Name = ost.Parameters.DashboardName
                                                                        }
                                                                    }));

            // Same shape as the dashboard map, but only the Application section is set, taken from
            // ApplicationId and ApplicationName.
            CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(v => v.Parameters, opt => opt.MapFrom(ost =>
                                                                    new BackgroundProcessParameters()
                                                                    {
                                                                        Application = new ApplicationParameter()
                                                                        {
                                                                            Id = ost.Parameters.ApplicationId,
                                                                            Name = ost.Parameters.ApplicationName
                                                                        }
                                                                    }));


            // Data export over several applications: each item in the DTO's Applications list
            // becomes one ApplicationParameter, keeping list order. Two items in give two
            // ApplicationParameters entries. ToList produces the list during mapping rather than
            // leaving a deferred query.
            CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(v => v.Parameters, opt => opt.MapFrom(ost =>
                                                                    new BackgroundProcessParameters()
                                                                    {
                                                                        Applications = new ApplicationsParameter()
                                                                        {
                                                                            ApplicationParameters = ost.Parameters.Applications.Select(x => new ApplicationParameter()
                                                                            {
                                                                                Id = x.ApplicationId,
                                                                                Name = x.ApplicationName,
                                                                            }).ToList()
                                                                        }
                                                                    }));

            // Builds the response view for an application PDF export. Parameters is flattened to
            // its ToString() text, ApplicationName is lifted out of the payload, and the DTO's
            // Message field feeds ErrorMessage because the two names differ.
            CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessResponse>()
                .ForMember(v => v.Id, opt => opt.MapFrom(ost => ost.Id))
                .ForMember(v => v.Type, opt => opt.MapFrom(ost => ost.Type))
                .ForMember(v => v.DateTimeStart, opt => opt.MapFrom(ost => ost.DateTimeStart))
                .ForMember(v => v.DateTimeEnd, opt => opt.MapFrom(ost => ost.DateTimeEnd))
                .ForMember(v => v.Parameters, opt => opt.MapFrom(ost => ost.Parameters.ToString()))
                .ForMember(v => v.ApplicationName, opt => opt.MapFrom(ost => ost.Parameters.ApplicationName))
                .ForMember(v => v.Status, opt => opt.MapFrom(ost => ost.Status))
                .ForMember(v => v.ErrorMessage, opt => opt.MapFrom(ost => ost.Message));

        }
    }
}
