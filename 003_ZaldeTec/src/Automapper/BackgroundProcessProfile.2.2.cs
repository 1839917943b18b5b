/*
 * Configures AutoMapper conversions between the stored BackgroundProcess entity with its
 * BackgroundProcessParameters row, a BackgroundProcessDto typed by one of four parameter DTOs, and
 * the outward BackgroundProcessResponse. When reading, an entity paired with a status and an error
 * text becomes a typed DTO whose Type is fixed by the chosen map, and that DTO becomes a response
 * with status, type and operation type written as text. When writing, a typed DTO becomes an
 * entity whose Parameters row is built from the whole DTO. Each of the four parameter kinds has
 * the same six maps, so a new kind needs all six. Artefacts and subscriptions get self-maps that
 * leave Id untouched.
 */
using AutoMapper;
using ZaldeTec.DataContext;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Models.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;
using BackgroundProcess = ZaldeTec.Database.Entities.BackgroundProcesses.BackgroundProcess;

namespace ZaldeTec.Automapper;

/// <summary>
/// All configuration lives in the constructor. AutoMapper runs it once when the profile is added to
/// a mapper configuration, and maps are then found by their exact source and destination type pair.
/// </summary>
public class BackgroundProcessProfile : Profile
{
    /// <summary>
    /// The order of the CreateMap calls below does not matter for nested members. AutoMapper
    /// resolves the maps that a member such as Parameters needs only after the whole configuration
    /// is built.
    /// </summary>
    public BackgroundProcessProfile()
    {
        // The source is a tuple. Item1 is the stored entity, and Item2 pairs a status with an
        // error text, so Status and Error come from the caller and never from the entity. Type is
        // a constant, and nothing here checks that the entity really is an application PDF export;
        // the caller must pick this map for the right kind. Id and BackgroundProcessId both get
        // Item1.Id: an entity with Id 42 passed with (s, "timeout") gives Id 42,
        // BackgroundProcessId 42 and Error "timeout". ForPath is used for the Parameters members
        // because ForMember accepts only top-level members.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.Item1.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => BackgroundProcessType.ExportPdfApplication))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.Item1.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.Item1.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.Item1.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Item1.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.Item1.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.Item1.OperationType))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Item2.Item2))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Item2.Item1))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.Item1.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.Item1.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.Item1.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.Item1.IsScheduled))
            .ForPath(dest => dest.Parameters.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForPath(dest => dest.Parameters.ExportedType, option => option.MapFrom(src => src.Item1.Parameters!.ExportedType))
            .ForPath(dest => dest.Parameters.ApplicationPackageId, option => option.MapFrom(src => src.Item1.Parameters!.ApplicationPackageId))
            .ForPath(dest => dest.Parameters.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Item1.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters.KindlyProcessing, option => option.MapFrom(src => src.Item1.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters.TimeFilter, option => option.MapFrom(src => src.Item1.Parameters!.TimeFilter));
        
        // Turns an application PDF DTO back into a parameters row. Id comes from
        // Parameters.BackgroundProcessId and BackgroundProcessId from the DTO's Id. For a DTO
        // produced by the map above, both hold the entity Id, so process 42 yields a row with Id
        // 42 and BackgroundProcessId 42. The ! operators only silence nullable warnings and add no
        // runtime check.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessParameters>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Parameters!.BackgroundProcessId))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Id))
            .ForMember(dest => dest.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType))
            .ForMember(dest => dest.ApplicationPackageId, option => option.MapFrom(src => src.Parameters!.ApplicationPackageId))
            .ForMember(dest => dest.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForMember(dest => dest.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForMember(dest => dest.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Same shape as the application PDF read map. The Type constant is ExportPdfDashboard, and
        // DashboardPackageId is copied in place of ApplicationPackageId. The ! in the destination
        // paths only satisfies the compiler.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.Item1.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => BackgroundProcessType.ExportPdfDashboard))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.Item1.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.Item1.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.Item1.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Item1.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.Item1.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.Item1.OperationType))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Item2.Item2))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Item2.Item1))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.Item1.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.Item1.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.Item1.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.Item1.IsScheduled))
            .ForPath(dest => dest.Parameters!.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Item1.Parameters!.ExportedType))
            .ForPath(dest => dest.Parameters!.DashboardPackageId, option => option.MapFrom(src => src.Item1.Parameters!.DashboardPackageId))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Item1.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.KindlyProcessing, option => option.MapFrom(src => src.Item1.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Item1.Parameters!.TimeFilter));
        
        // Dashboard counterpart of the DTO-to-parameters map. Id and BackgroundProcessId are taken
        // the same way, so a round trip from the entity again gives both the process Id.
        // DashboardPackageId is the package column written here.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessParameters>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Parameters!.BackgroundProcessId))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Id))
            .ForMember(dest => dest.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType))
            .ForMember(dest => dest.DashboardPackageId, option => option.MapFrom(src => src.Parameters!.DashboardPackageId))
            .ForMember(dest => dest.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForMember(dest => dest.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForMember(dest => dest.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Dashboard item read map. The Type constant is ExportPdfDashboardItem, and
        // DashboardItemPackageId is the only package id copied into Parameters. Status and Error
        // again come from the tuple's second item.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.Item1.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => BackgroundProcessType.ExportPdfDashboardItem))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.Item1.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.Item1.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.Item1.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Item1.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.Item1.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.Item1.OperationType))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Item2.Item2))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Item2.Item1))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.Item1.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.Item1.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.Item1.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.Item1.IsScheduled))
            .ForPath(dest => dest.Parameters!.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Item1.Parameters!.ExportedType))
            .ForPath(dest => dest.Parameters!.DashboardItemPackageId, option => option.MapFrom(src => src.Item1.Parameters!.DashboardItemPackageId))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Item1.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.KindlyProcessing, option => option.MapFrom(src => src.Item1.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Item1.Parameters!.TimeFilter));
        
        // Dashboard item DTO to parameters row. It copies DashboardItemPackageId along with the
        // shared export settings (exported type, timezone offset, KindlyProcessing, time filter).
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessParameters>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Parameters!.BackgroundProcessId))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Id))
            .ForMember(dest => dest.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType))
            .ForMember(dest => dest.DashboardItemPackageId, option => option.MapFrom(src => src.Parameters!.DashboardItemPackageId))
            .ForMember(dest => dest.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForMember(dest => dest.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForMember(dest => dest.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Applications data export read map. Unlike the three PDF maps, it copies no package id
        // and no KindlyProcessing. Only BackgroundProcessId, ExportedType, TimezoneOffsetInMinutes
        // and TimeFilter are set on Parameters.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.Item1.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => BackgroundProcessType.ExportDataApplications))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.Item1.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.Item1.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.Item1.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Item1.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.Item1.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.Item1.OperationType))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Item2.Item2))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Item2.Item1))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.Item1.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.Item1.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.Item1.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.Item1.IsScheduled))
            .ForPath(dest => dest.Parameters!.BackgroundProcessId, option => option.MapFrom(src => src.Item1.Id))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Item1.Parameters!.ExportedType))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Item1.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Item1.Parameters!.TimeFilter));
        
        // Applications data export DTO to parameters row. It carries just exported type, timezone
        // offset and time filter beside the two ids, matching what the read map above fills.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessParameters>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.Parameters!.BackgroundProcessId))
            .ForMember(dest => dest.BackgroundProcessId, option => option.MapFrom(src => src.Id))
            .ForMember(dest => dest.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType))
            .ForMember(dest => dest.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForMember(dest => dest.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Builds the outward response from an application PDF DTO. Id is taken from
        // BackgroundProcessId, not from the DTO's own Id; after the read map both are the entity
        // Id. Type, OperationType, Status and Parameters.ExportedType pass through ToString, so
        // Type reaches the client as "ExportPdfApplication". Renaming an enum member therefore
        // changes the text clients receive. Parameters.Id is also set from BackgroundProcessId.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => src.Type.ToString()))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.OperationType.ToString()))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Error))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Status.ToString()))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.IsScheduled))
            .ForPath(dest => dest.Parameters!.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType.ToString()))
            .ForPath(dest => dest.Parameters!.ApplicationPackageId, option => option.MapFrom(src => src.Parameters!.ApplicationPackageId))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Dashboard PDF response map. It is identical to the application one except that
        // DashboardPackageId replaces ApplicationPackageId. Type becomes "ExportPdfDashboard"
        // through ToString.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => src.Type.ToString()))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.OperationType.ToString()))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Error))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Status.ToString()))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.IsScheduled))
            .ForPath(dest => dest.Parameters!.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType.ToString()))
            .ForPath(dest => dest.Parameters!.DashboardPackageId, option => option.MapFrom(src => src.Parameters!.DashboardPackageId))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));

        // Dashboard item PDF response map. DashboardItemPackageId is the package id exposed, and
        // the rest follows the same string conversion of type, operation type, status and exported
        // type.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => src.Type.ToString()))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.OperationType.ToString()))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Error))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Status.ToString()))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.IsScheduled))
            .ForPath(dest => dest.Parameters!.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType.ToString()))
            .ForPath(dest => dest.Parameters!.DashboardItemPackageId, option => option.MapFrom(src => src.Parameters!.DashboardItemPackageId))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.KindlyProcessing, option => option.MapFrom(src => src.Parameters!.KindlyProcessing))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));
        
        // Applications data export response map. Its Parameters expose only Id, exported type as
        // text, timezone offset and time filter, since this DTO has no package id or
        // KindlyProcessing to copy.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessResponse>()
            .ForMember(dest => dest.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForMember(dest => dest.ServerId, option => option.MapFrom(src => src.ServerId))
            .ForMember(dest => dest.Type, option => option.MapFrom(src => src.Type.ToString()))
            .ForMember(dest => dest.CreatedAt, option => option.MapFrom(src => src.CreatedAt))
            .ForMember(dest => dest.AnswerDate, option => option.MapFrom(src => src.AnswerDate))
            .ForMember(dest => dest.ConsumeDate, option => option.MapFrom(src => src.ConsumeDate))
            .ForMember(dest => dest.Destination, option => option.MapFrom(src => src.Destination))
            .ForMember(dest => dest.ExecutionInstance, option => option.MapFrom(src => src.ExecutionInstance))
            .ForMember(dest => dest.OperationType, option => option.MapFrom(src => src.OperationType.ToString()))
            .ForMember(dest => dest.Error, option => option.MapFrom(src => src.Error))
            .ForMember(dest => dest.Status, option => option.MapFrom(src => src.Status.ToString()))
            .ForMember(dest => dest.TaskId, option => option.MapFrom(src => src.TaskId))
            .ForMember(dest => dest.UserId, option => option.MapFrom(src => src.UserId))
            .ForMember(dest => dest.UserName, option => option.MapFrom(src => src.UserName))
            .ForMember(dest => dest.IsScheduled, option => option.MapFrom(src => src.IsScheduled))
            .ForPath(dest => dest.Parameters!.Id, option => option.MapFrom(src => src.BackgroundProcessId))
            .ForPath(dest => dest.Parameters!.ExportedType, option => option.MapFrom(src => src.Parameters!.ExportedType.ToString()))
            .ForPath(dest => dest.Parameters!.TimezoneOffsetInMinutes, option => option.MapFrom(src => src.Parameters!.TimezoneOffsetInMinutes))
            .ForPath(dest => dest.Parameters!.TimeFilter, option => option.MapFrom(src => src.Parameters!.TimeFilter));
        
        // Convention-only map: members are matched by name, so a property renamed on only one side
        // stops being copied here. The map at 244 relies on it to fill ApplicationParameter.
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, ApplicationParameter>();
        
        // Name-matched copy of dashboard PDF parameters into DashboardParameter, used by the map
        // at 247.
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, DashboardParameter>();
        
        // Name-matched copy of dashboard item parameters into DashboardItemParameter, used by the
        // map at 250.
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, DashboardItemParameter>();
        
        // Name-matched copy of data export parameters into ApplicationsParameter, used by the map
        // at 253.
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, ApplicationsParameter>();

        // The whole parameter DTO becomes the ApplicationParameter member through the map at 236.
        // The remaining members of BackgroundProcessParameters are filled by name matching against
        // the DTO. This differs from the map at 42, whose source is the whole
        // BackgroundProcessDto.
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.ApplicationParameter, option => option.MapFrom(src => src));

        // Same pattern for dashboards: the whole DTO becomes DashboardParameter through the map at
        // 238.
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.DashboardParameter, option => option.MapFrom(src => src));

        // Same pattern for dashboard items: the whole DTO becomes DashboardItemParameter through
        // the map at 240.
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.DashboardItemParameter, option => option.MapFrom(src => src));

        // Same pattern for the data export: the whole DTO becomes ApplicationsParameter through
        // the map at 242.
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.ApplicationsParameter, option => option.MapFrom(src => src));
        
        // Used when the source is typed as BackgroundProcessDto<IBackgroundProcessParametersDto>,
        // where no concrete parameter shape is known. Parameters is ignored, so the destination
        // keeps whatever it already held there. A BackgroundProcessDto closed over a concrete
        // parameter type is a different type and takes one of the maps below.
        CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, option => option.Ignore());

        // Builds an entity from a dashboard item DTO. Parameters is mapped from the whole DTO,
        // which selects the map at 108. The new parameters row therefore gets its Id from
        // Parameters.BackgroundProcessId and its BackgroundProcessId from the DTO's Id. Other
        // entity members are matched by name.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, option => option.MapFrom(src => src));

        // Dashboard PDF DTO to entity. Parameters is built from the whole DTO by the map at 75.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, option => option.MapFrom(src => src));

        // Application PDF DTO to entity. Parameters is built from the whole DTO by the map at 42.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, option => option.MapFrom(src => src));

        // Applications data export DTO to entity. Parameters is built from the whole DTO by the
        // map at 139, so only the export settings that map copies reach the row.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, option => option.MapFrom(src => src));

        // Self-map that copies every member except Id. Mapping onto an existing instance keeps
        // that instance's key, and mapping into a new instance leaves Id at its default.
        CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefact>()
            .ForMember(dest => dest.Id, option => option.Ignore());

        // Same copy-all-but-Id self-map for subscriptions. The destination's Id is never
        // overwritten by the source's.
        CreateMap<BackgroundProcessSubscription, BackgroundProcessSubscription>()
            .ForMember(dest => dest.Id, option => option.Ignore());
    }
}
