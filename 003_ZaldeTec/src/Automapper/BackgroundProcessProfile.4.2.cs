/*
 * Configures AutoMapper maps that turn a background process entity, paired with a status tuple of
 * enum value and text, into typed BackgroundProcessDto results for export jobs. Callers map a
 * (BackgroundProcess, (status, string)) tuple: the entity in Item1 fills the shared DTO members,
 * and the status tuple in Item2 fills Status and StatusDescription. The Parameters member is built
 * per export kind from the entity's Parameters object. It is null when that object or the
 * sub-object it needs is absent. Each map is registered in the constructor, so it exists once the
 * profile is added to the mapper configuration.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;
using BackgroundProcessStatusPascalCase = (ZaldeTec.Models.Enums.BackgroundProcess.BackgroundProcessStatus, string);

namespace ZaldeTec.Automapper
{
    public partial class BackgroundProcessProfile : Profile
    {
        /// <summary>
        /// Registers every map in this profile; AutoMapper runs this when the profile is loaded
        /// into a configuration.
        /// </summary>
        public BackgroundProcessProfile()
        {
            //ExportPdfDashboard
            CreateMap<BackgroundProcessStatusPascalCase, BackgroundProcessStatus>()
                .ConvertUsing(ost => ost.Item1);
            // Maps a status tuple straight to its text by returning Item2 unchanged, so a status
            // can be shown without its enum value.
            CreateMap<BackgroundProcessStatusPascalCase, string>()
               .ConvertUsing(ost => ost.Item2);

            // Entity DateTimeStart feeds DateTimeRecorded and DateTimeEnd feeds DateTimeFinish,
            // because the names differ. Parameters becomes null if the entity's Parameters or its
            // Dashboard is null; otherwise it is a new DTO holding the dashboard's Id and Name.
            CreateMap<(BackgroundProcess, BackgroundProcessStatusPascalCase), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
               .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
               .ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
               .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
               .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
               .ForMember(dest => dest.DateTimeRecorded, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
               .ForMember(dest => dest.DateTimeFinish, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
               .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Item1.Parameters == null || ost.Item1.Parameters.Dashboard == null ?
                   null :
                   new ExportPdfDashboardBackgroundProcessParametersDto(
                       ost.Item1.Parameters.Dashboard.Id,
                       ost.Item1.Parameters.Dashboard.Name)))
               .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
               .ForMember(dest => dest.StatusDescription, opt => opt.MapFrom(ost => ost.Item2.Item2));

            //ExportPdfDashboardItem
            CreateMap<BackgroundProcessStatusPascalCase, BackgroundProcessStatus>()
                .ConvertUsing(ist => ist.Item1);

            // Same member rules as the dashboard map, except Parameters reads DashboardItem,
            // falling back to null when Parameters or DashboardItem is null.
            CreateMap<(BackgroundProcess, BackgroundProcessStatusPascalCase), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
                .ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
                .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
                .ForMember(dest => dest.DateTimeRecorded, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
                .ForMember(dest => dest.DateTimeFinish, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
                .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Item1.Parameters == null || ost.Item1.Parameters.DashboardItem == null ?
                    null :
                    new ExportPdfDashboardItemBackgroundProcessParametersDto(
                        ost.Item1.Parameters.DashboardItem.Id,
                        ost.Item1.Parameters.DashboardItem.Name)))
                .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
                .ForMember(dest => dest.StatusDescription, opt => opt.MapFrom(ost => ost.Item2.Item2));

            //ExportDataApplications
            CreateMap<BackgroundProcessStatusPascalCase, BackgroundProcessStatus>()
                .ConvertUsing(ist => ist.Item1);

            // Only Id and JobId get explicit rules here, both read from the entity in Item1.
            CreateMap<(BackgroundProcess, BackgroundProcessStatusPascalCase), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
                .ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId));
        }
    }
}
