/*
 * Registers AutoMapper mappings for background-process entities. One set copies artefacts and
 * subscriptions onto others of the same type. The other turns a process entity plus a separately
 * supplied status and status description into typed DTOs for PDF exports. The status values come
 * from the second tuple element, not from the entity, so callers must work them out before
 * mapping.
 */
using AutoMapper;
using ZaldeTec.DTOs.AudiencesDTOs.Queries.Get;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using System.Linq.Expressions;

namespace ZaldeTec.Automapper;

public class BackgroundProcessProfile : Profile
{
    public BackgroundProcessProfile() : base()
    {
        // Id is ignored, so mapping one artefact onto another copies the other members but leaves
        // the destination's Id as it was; the subscription map below does the same.
        CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefact>()
            .ForMember(opt => opt.Id, opt => opt.Ignore());

        CreateMap<BackgroundProcessSubscription, BackgroundProcessSubscription>()
            .ForMember(opt => opt.Id, opt => opt.Ignore());
        // For an application export, Parameters is built from the entity's Parameters.Application
        // Id and Name, or stays null when Application is null.
        CreateMap<(BackgroundProcess, 
            (Models.Enums.BackgroundProcess.BackgroundProcessStatus Status, string StatusDesc)),
            BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
            .ForMember(opt => opt.Id, o => o.MapFrom(ost => ost.Item1.Id))
            .ForMember(opt => opt.JobId, o => o.MapFrom(ost => ost.Item1.JobId))
            .ForMember(opt => opt.OwnerId, o => o.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(opt => opt.Type, o => o.MapFrom(ost => ost.Item1.Type))
            .ForMember(opt => opt.DateTimeStart, o => o.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(opt => opt.DateTimeEnd, o => o.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(opt => opt.Parameters, o => o.MapFrom(ost => ost.Item1.Parameters.Application != null
                                ? new ExportPdfApplicationBackgroundProcessParametersDto(ost.Item1.Parameters.Application.Id,ost.Item1.Parameters.Application.Name)
                                : null))
            .ForMember(opt => opt.Status, o => o.MapFrom(ost => ost.Item2.Status))
            .ForMember(opt => opt.StatusDesc, o => o.MapFrom(ost => ost.Item2.StatusDesc))
            ;

        // Same members as the application map, but this map gives no rule for Parameters, so none
        // of the entity's parameter data is mapped here.
        CreateMap<(BackgroundProcess,
            (Models.Enums.BackgroundProcess.BackgroundProcessStatus Status, string StatusDesc)),
            BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
            .ForMember(opt => opt.Id, o => o.MapFrom(ost => ost.Item1.Id))
            .ForMember(opt => opt.JobId, o => o.MapFrom(ost => ost.Item1.JobId))
            .ForMember(opt => opt.OwnerId, o => o.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(opt => opt.Type, o => o.MapFrom(ost => ost.Item1.Type))
            .ForMember(opt => opt.DateTimeStart, o => o.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(opt => opt.DateTimeEnd, o => o.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(opt => opt.Status, o => o.MapFrom(ost => ost.Item2.Status))
            .ForMember(opt => opt.StatusDesc, o => o.MapFrom(ost => ost.Item2.StatusDesc))
            ;
    }
}
