/*
 * AutoMapper profile for email reports, converting between the request and response view models,
 * the EmailReport model, its cron settings and its log entries. The request keeps its schedule in
 * a nested CronSettings object, which is flattened here into IsCron, TimeZone and CronExpression
 * on the model. The response rebuilds that nested object from the same model through the
 * EmailReport to CronSettingsRequest map.
 */
using System;
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.Models.Reports.Mail;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Automapper
{
    [Obsolete("Устарело. Использовать явные методы маппинга из классов BasicCommonMapper и CommonMapper")]
    public sealed class EmailReportProfile : Profile
    {
        public EmailReportProfile()
        {
            // ApplicationId is ignored, so the request never sets it. When scheduling is disabled,
            // CronExpression becomes null even if the request carried an expression.
            CreateMap<EmailReportRequest, EmailReport>()
                .ForMember(dest => dest.IsCron, opt => opt.MapFrom(src => src.CronSettings.IsEnabled))
                .ForMember(dest => dest.TimeZone, opt => opt.MapFrom(src => src.CronSettings.TimeZone))
                .ForMember(dest => dest.ApplicationId, opt => opt.Ignore())
                .ForMember(dest => dest.CronExpression, opt => opt.MapFrom(src => src.CronSettings.IsEnabled ? src.CronSettings.Expression : null));


            CreateMap<EmailReport, EmailReportResponse>()
                .ForMember(dest => dest.ApplicationId, opt => opt.Ignore())
                .ForMember(dest => dest.CronSettings, opt => opt.MapFrom(src => src));

            CreateMap<EmailReport, CronSettingsRequest>()
                .ForMember(dest => dest.Expression, opt => opt.MapFrom(src => src.CronExpression))
                .ForMember(dest => dest.IsEnabled, opt => opt.MapFrom(src => src.IsCron))
                .ForMember(dest => dest.TimeZone, opt => opt.MapFrom(src => src.TimeZone));

            // Used when copying onto an existing report. DateCreated and OwnerId keep the values
            // the target already has.
            CreateMap<EmailReport, EmailReport>()
                .ForMember(dest => dest.DateCreated, opt => opt.Ignore())
                .ForMember(dest => dest.OwnerId, opt => opt.Ignore());

            // HasDetails is true only when at least one detail entry exists, for example Count 1
            // gives true and Count 0 gives false.
            CreateMap<EmailReportLog, EmailReportLogResponse>()
                .ForMember(dest => dest.HasDetails, opt => opt.MapFrom(src => src.Details.Count > 0));
        }
    }
}
