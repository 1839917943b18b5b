/*
 * Sets up AutoMapper maps between background process entities and their DTOs. One map turns an
 * entity paired with a status and a message into an export-data DTO. Three maps go the other way,
 * from DTO to entity. They differ only in how the entity's Parameters is built: by a resolver for
 * the interface-typed DTO, or directly for each PDF export kind.
 */
using System;
using System.Linq;
using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.Database.Entities.BackgroundProcesses.Parameters;
using static ZaldeTec.Models.Enums.BackgroundProcess.BackgroundProcessStatusFilter;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;

namespace ZaldeTec.Automapper
{
    public class BackgroundProcessProfile : Profile
    {
        public BackgroundProcessProfile()
        {
            // The source tuple's Item1 is the entity, and Item2 holds the status and its message.
            // This map takes the status from Item2, not from the entity. Parameters stays null
            // unless Applications is set; otherwise each application parameter becomes a DTO with
            // its Id and Name.
            CreateMap<ValueTuple<BackgroundProcess, (BackgroundProcessStatus, string)>, BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
                .ForMember(dest => dest.UserId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
                .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
                .ForMember(dest => dest.StartDateTime, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
                .ForMember(dest => dest.EndDateTime, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
                .ForMember(dest => dest.Parameters,
                    opt => opt.MapFrom(ost => ost.Item1.Parameters.Applications != null ?
                        new ExportDataApplicationsBackgroundProcessParametersDto(ost.Item1.Parameters.Applications.ApplicationParameters.Select(x => new ExportDataApplicationBackgroundProcessParametersDto(x.Id, x.Name))) :
                        null))
                .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
                .ForMember(dest => dest.StatusMessage, opt => opt.MapFrom(ost => ost.Item2.Item2))
                ;

            // Parameters comes from BackgroundProcessParametersResolver. The other members map by
            // AutoMapper's name convention.
            CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(dest => dest.Parameters, ost => ost.MapFrom<BackgroundProcessParametersResolver>())
                ;

            // Only DashboardItem is filled in, so every other part of the new parameters object
            // keeps its default.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(dest => dest.Parameters,
                    opt => opt.MapFrom(ost => new BackgroundProcessParameters
                    {
                        DashboardItem = new DashboardItemParameter
                        {
                            Id = ost.Parameters.DashboardItemId,
                            Name = ost.Parameters.DashboardItemName
                        }
                    }))
                ;

            // Same pattern as the dashboard-item map, except that only Dashboard is set.
            CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
                .ForMember(dest => dest.Parameters,
                    opt => opt.MapFrom(ost => new BackgroundProcessParameters
                    {
                        Dashboard = new DashboardParameter
                        {
                            Id = ost.Parameters.DashboardId,
                            Name = ost.Parameters.DashboardName
                        }
                    }))
                ;
        }
    }
}
