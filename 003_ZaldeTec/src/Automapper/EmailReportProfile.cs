using AutoMapper;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Automapper;

/// <summary>
/// Профиль Automapper для конвертации сущностей <see cref="EmailReport" /> и их компонентов с публичными моделями представлений
/// </summary>
[Obsolete("Устарело. Использовать явные методы маппинга и конвертирования из классов CommonMapper и CommonConverter")]
public sealed class EmailReportProfile : Profile
{
    /// <summary>
    /// CronExpression is stored only while cron is enabled, so turning cron off discards the saved
    /// expression, but TimeZone is copied either way. ApplicationId is never mapped in either
    /// direction and must be set by the caller. The entity-to-entity map leaves DateCreated and
    /// OwnerId untouched, so updates keep the creation date and owner. HasDetails is derived from
    /// Details, which must be loaded first.
    /// </summary>
    public EmailReportProfile()
    {
        // Маппинг запроса создания отчёта в сущность отчёта
        CreateMap<EmailReportRequest, EmailReport>()
            .ForMember(dest => dest.IsCron, opt => 
                opt.MapFrom(src => src.CronSettings.IsEnabled))
            .ForMember(dest => dest.TimeZone, opt =>
                opt.MapFrom(src => src.CronSettings.TimeZone))
            .ForMember(dest => dest.ApplicationId, opt =>
                opt.Ignore())
            .ForMember(dest => dest.CronExpression, opt =>
                opt.MapFrom(src => src.CronSettings.IsEnabled ? src.CronSettings.Expression : null));

        // Маппинг сущности бизнес отчёта в модель ответа для отчёта
        CreateMap<EmailReport, EmailReportResponse>()
            .ForMember(dest => dest.ApplicationId, opt =>
                opt.Ignore())
            .ForMember(dest => dest.CronSettings, opt =>
                opt.MapFrom(src => src));

        // Маппинг сущности бизнес отчёта в модель настройки cron
        CreateMap<EmailReport, CronSettingsRequest>()
            .ForMember(dest => dest.Expression, opt =>
                opt.MapFrom(src => src.CronExpression))
            .ForMember(dest => dest.IsEnabled, opt => 
                opt.MapFrom(src => src.IsCron))
            .ForMember(dest => dest.TimeZone, opt =>
                opt.MapFrom(src => src.TimeZone));

        // Маппинг двух сущностей EmailReport друг в друга
        CreateMap<EmailReport, EmailReport>()
            .ForMember(dest => dest.DateCreated, opt =>
                opt.Ignore())
            .ForMember(dest => dest.OwnerId, opt =>
                opt.Ignore());
        
        // Маппинг сущности лога в контракт ответа
        CreateMap<EmailReportLog, EmailReportLogResponse>()
            .ForMember(dest => dest.HasDetails, opt => 
                opt.MapFrom(src => src.Details.Count > 0));
    }
}
