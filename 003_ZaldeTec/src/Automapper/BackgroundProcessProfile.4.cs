/*
 * Part of an AutoMapper profile that turns a pair of a background process entity and a (status,
 * message) tuple into typed DTOs for PDF exports of dashboards and dashboard items. In each map,
 * Item1 is the entity and Item2 holds the status and message. The parameter DTOs are built from
 * the entity's Parameters property.
 */
using AutoMapper;
using ZaldeTec.Core.Models;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.BackgroundProcesses;
using ZaldeTec.DTOs.Auth.Token;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.RecalculateUserPermission;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.SettingsDTOs.ImportUsers;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

public partial class BackgroundProcessProfile : Profile
{
    /// <summary>
    /// In this part of the class, only the PDF export region registers maps.
    /// </summary>
    public BackgroundProcessProfile()
    {
        #region Background availability checks DTOs

        #endregion

        #region Import user data from configured source

        #endregion

        #region Analyze Dashboards from server

        #endregion

        #region Recalculate User Permissions from the server

        #endregion

        #region Export Dashboard As PDF from server

        // For a dashboard export, Parameters is built from the dashboard's Id and Name only when
        // Parameters.Dashboard is set, and is null otherwise. Status comes from Item2.Item1 and
        // Message from Item2.Item2.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Item1.Parameters.Dashboard != null
                ? new ExportPdfDashboardBackgroundProcessParametersDto(ost.Item1.Parameters.Dashboard.Id, ost.Item1.Parameters.Dashboard.Name)
                : null))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
            .ForMember(dest => dest.Message, opt => opt.MapFrom(ost => ost.Item2.Item2));

        // For a dashboard item export, the entity's Id, JobId, OwnerId, Type and start and end
        // times are copied from Item1 one by one. Parameters is built from DashboardItem's Id and
        // Name, or is null when there is no item. Only the status is taken from the inner tuple.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
            .ForMember(dest => dest.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
            .ForMember(dest => dest.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
            .ForMember(dest => dest.DateTimeStart, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom(ost => ost.Item1.Parameters.DashboardItem != null
                ? new ExportPdfDashboardItemBackgroundProcessParametersDto(ost.Item1.Parameters.DashboardItem.Id, ost.Item1.Parameters.DashboardItem.Name)
                : null))
            .ForMember(dest => dest.Status, opt => opt.MapFrom(ost => ost.Item2.Item1));

        #endregion
    }
}
