/*
 * AutoMapper maps background process entities to typed DTOs and back, with one pair of maps for
 * each kind of process parameters. Going out, the source is a tuple of the entity and a (status,
 * message) pair, because status is not read from the entity; the entity's shared parameters object
 * is flattened into the DTO shape for dashboard PDF export or for application data export. Coming
 * in, each DTO is turned back into an entity whose parameters object has only the section for that
 * kind filled.
 */
using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using System.Linq;

namespace ZaldeTec.Automapper
{
    public class BackgroundProcessProfile : Profile
    {
        /// <summary>
        /// AutoMapper registers every map declared here when this profile is added to a mapper
        /// configuration.
        /// </summary>
        public BackgroundProcessProfile()
        {
            // This map is also used for the Parameters member of the tuple map below, which passes
            // it the whole entity.
            CreateMap<BackgroundProcess, ExportPdfDashboardItemBackgroundProcessParametersDto>()
                .ForMember(ost => ost.DashboardItemId, opt => opt.MapFrom(ost => ost.Parameters.DashboardItem.Id))
                .ForMember(ost => ost.DashboardItemName, opt => opt.MapFrom(ost => ost.Parameters.DashboardItem.Name));

            // The tuple's second element supplies the status and status message from the caller.
            // The entity itself carries no status for this map to read.
            CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
                .ForMember(ost => ost.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
                .ForMember(ost => ost.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => ost.Item1))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
                .ForMember(ost => ost.StatusMessage, opt => opt.MapFrom(ost => ost.Item2.Item2));

            // No members are configured here, so properties are matched by name.
            CreateMap<BackgroundProcessParameter, ExportDataApplicationBackgroundProcessParametersDto>();

            // Only the collection name differs. Its elements are converted with whatever element
            // map the configuration holds for ApplicationParameter.
            CreateMap<ApplicationsParameter, ExportDataApplicationsBackgroundProcessParametersDto>()
                .ForMember(ost => ost.Applications, x => x.MapFrom(x => x.ApplicationParameters));

            // Parameters is built with constructors here rather than through the map above. For
            // example, an entity holding two applications yields a DTO with two (Id, Name)
            // entries, and an entity with no Applications section yields null Parameters.
            CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
                .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
                .ForMember(ost => ost.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
                .ForMember(ost => ost.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
                .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
                .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
                .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
                .ForMember(ost => ost.Parameters,
                    opt => opt.MapFrom(ost => ost.Item1.Parameters.Applications != null
                                            ? new ExportDataApplicationsBackgroundProcessParametersDto(
                                                ost.Item1.Parameters.Applications.ApplicationParameters
                                                    .Select(x => new ExportDataApplicationBackgroundProcessParametersDto(x.Id, x.Name)))
                                            : null))
                .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
                .ForMember(ost => ost.StatusMessage, opt => opt.MapFrom(ost => ost.Item2.Item2));

            // NOTE: Mapping for IBackgroundProcessParametersDto just used for input parameters,
            // output parameters mapping is defined per background process specific type
            CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(ost => ost.Parameters, ost => ost.MapFrom<BackgroundProcessParametersResolver>());

            // A new parameters object is created with only Applications set, so DashboardItem
            // stays unset. Each element's Id and Name are copied into an ApplicationParameter.
            CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => new BackgroundProcessParameters
                {
                    Applications = new ApplicationsParameter
                    {
                        ApplicationParameters = ost.Parameters.Applications.Select(x => new ApplicationParameter(x.Id, x.Name))
                    }
                }));

            // This mirrors the map above: only DashboardItem is set from the flat DTO Id and name,
            // and Applications stays unset.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(ost => ost.Parameters, opt => opt.MapFrom(ost => new BackgroundProcessParameters
            {
                DashboardItem = new DashboardItemParameter
                {
                    Id = ost.Parameters.DashboardItemId,
                    Name = ost.Parameters.DashboardItemName
                }
            }));
        }
    }
}
