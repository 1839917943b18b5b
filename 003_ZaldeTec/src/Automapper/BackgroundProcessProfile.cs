/*
 * Configures AutoMapper maps that move background process data between database entities, generic
 * DTOs and the response view model. An entity reaches a typed DTO as a tuple of the entity and a
 * (status, message) pair, so status and message values the entity does not carry travel with it.
 * DTOs go back to entities, and out to responses, through one map per parameters DTO type.
 * Parameters members are filled by the resolver classes named in the maps instead of by name
 * matching. Same-type maps copy entities, with artefact and subscription Ids left as the
 * destination has them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AutoMapper;
using ZaldeTec.Database.Entities.BackgroundProcesses;
using ZaldeTec.Database.Models.Enums.BackgroundProcess;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportData;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;
using ZaldeTec.ViewModels.BackgroundProcesses;

namespace ZaldeTec.Automapper;

/// <summary>
/// Holds no state of its own; AutoMapper reads the maps registered in the constructor when the
/// configuration that includes this profile is built.
/// </summary>
public class BackgroundProcessProfile : Profile
{
    #region Public ZaldeTec.Automapper.BackgroundProcessProfile Constructors

    /// <summary>
    /// The constructor only registers maps, and each CreateMap call stands alone, so the order of
    /// the calls below does not change the result.
    /// </summary>
    public BackgroundProcessProfile()
    {
        // Same-type map for the entity: matching members, Id included, are copied, so mapping onto
        // an existing process also overwrites its key.
        CreateMap<BackgroundProcess, BackgroundProcess>();
        // Id is ignored, so copying an artefact onto an existing instance keeps that instance's
        // key, and a newly created destination keeps its default Id.
        CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefact>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());
        // As with artefacts, the subscription Id stays as the destination has it.
        CreateMap<BackgroundProcessSubscription, BackgroundProcessSubscription>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // In the source tuple, Item1 is the entity and Item2 is a (status, message) pair. For
        // example, an entity with Id 7 paired with (status S, "queued") gives a DTO with Id 7,
        // Status S and Message "queued". Parameters comes from a resolver for data exports, which
        // receives the whole tuple as its source.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Item1.Id))
            .ForMember(dest => dest.JobId, ost => ost.MapFrom(ost => ost.Item1.JobId))
            .ForMember(dest => dest.OwnerId, ost => ost.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Item1.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<ExportDataApplicationsBackgroundProcessParametersResolver>())
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Item2.Item1))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Item2.Item2));

        // Same tuple layout as the data export map; only the parameters DTO type and its resolver
        // differ, so a change to the shared fields has to be made in all four tuple maps.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Item1.Id))
            .ForMember(dest => dest.JobId, ost => ost.MapFrom(ost => ost.Item1.JobId))
            .ForMember(dest => dest.OwnerId, ost => ost.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Item1.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<ExportPdfApplicationBackgroundProcessParametersResolver>())
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Item2.Item1))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Item2.Item2));
        
        // Dashboard PDF variant of the tuple map; only the Parameters resolver changes.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Item1.Id))
            .ForMember(dest => dest.JobId, ost => ost.MapFrom(ost => ost.Item1.JobId))
            .ForMember(dest => dest.OwnerId, ost => ost.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Item1.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<ExportPdfDashboardBackgroundProcessParametersResolver>())
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Item2.Item1))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Item2.Item2));

        // Dashboard item PDF variant of the tuple map; only the Parameters resolver changes.
        CreateMap<(BackgroundProcess, (BackgroundProcessStatus, string)), BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>>()
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Item1.Id))
            .ForMember(dest => dest.JobId, ost => ost.MapFrom(ost => ost.Item1.JobId))
            .ForMember(dest => dest.OwnerId, ost => ost.MapFrom(ost => ost.Item1.OwnerId))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Item1.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.Item1.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.Item1.DateTimeEnd))
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<ExportPdfDashboardItemBackgroundProcessParametersResolver>())
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Item2.Item1))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Item2.Item2));
        
        CreateMap<IEnumerable<BackgroundProcess>, IEnumerable<BackgroundProcess>>();
        CreateMap<IEnumerable<BackgroundProcessArtefact>, IEnumerable<BackgroundProcessArtefact>>();
        CreateMap<IEnumerable<BackgroundProcessSubscription>, IEnumerable<BackgroundProcessSubscription>>();

        // C# generic classes are invariant, so this interface-typed map does not cover the
        // concrete DTOs. Each closed type needs its own map below, each with the parameters
        // resolver closed over its DTO type.
        CreateMap<BackgroundProcessDto<IBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, ost => ost.MapFrom<BackgroundProcessParametersResolver<IBackgroundProcessParametersDto>>());
        
        // Maps the DTO back to an entity. Members other than Parameters are matched by name, and
        // the resolver closed over this DTO type builds the entity's parameters.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<BackgroundProcessParametersResolver<ExportPdfApplicationBackgroundProcessParametersDto>>());
        
        // Same reverse map for dashboard PDF exports, with the resolver closed over the dashboard
        // parameters DTO.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<BackgroundProcessParametersResolver<ExportPdfDashboardBackgroundProcessParametersDto>>());
        
        // Same reverse map for dashboard item PDF exports.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<BackgroundProcessParametersResolver<ExportPdfDashboardItemBackgroundProcessParametersDto>>());
        
        // Same reverse map for data exports of several applications.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcess>()
            .ForMember(dest => dest.Parameters, opt => opt.MapFrom<BackgroundProcessParametersResolver<ExportDataApplicationsBackgroundProcessParametersDto>>());

        // Id, Type, the start and end times, Status and Message are copied one to one. MetaData is
        // the text that the parameters DTO's ToString() returns, and Title is the single
        // application's name.
        CreateMap<BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>, BackgroundProcessResponse>() 
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.MetaData, ost => ost.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.Title, ost => ost.MapFrom(ost => ost.Parameters.ApplicationName))
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Message));
        
        // Same response shape as the application map, but Title is the dashboard name.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>, BackgroundProcessResponse>() 
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.MetaData, ost => ost.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.Title, ost => ost.MapFrom(ost => ost.Parameters.DashboardName))
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Message));
        
        // Same response shape, but Title is the dashboard item name.
        CreateMap<BackgroundProcessDto<ExportPdfDashboardItemBackgroundProcessParametersDto>, BackgroundProcessResponse>() 
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.MetaData, ost => ost.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.Title, ost => ost.MapFrom(ost => ost.Parameters.DashboardItemName))
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Message));
        
        // Title joins the names of all listed applications with a comma and a space, so
        // applications named A and B give "A, B", and an empty list gives an empty string.
        CreateMap<BackgroundProcessDto<ExportDataApplicationsBackgroundProcessParametersDto>, BackgroundProcessResponse>() 
            .ForMember(dest => dest.Id, ost => ost.MapFrom(ost => ost.Id))
            .ForMember(dest => dest.Type, ost => ost.MapFrom(ost => ost.Type))
            .ForMember(dest => dest.DateTimeStart, ost => ost.MapFrom(ost => ost.DateTimeStart))
            .ForMember(dest => dest.DateTimeEnd, ost => ost.MapFrom(ost => ost.DateTimeEnd))
            .ForMember(dest => dest.MetaData, ost => ost.MapFrom(ost => ost.Parameters.ToString()))
            .ForMember(dest => dest.Title, ost => ost.MapFrom(ost => string.Join(", ", ost.Parameters.Applications.Select(x => x.ApplicationName))))
            .ForMember(dest => dest.Status, ost => ost.MapFrom(ost => ost.Status))
            .ForMember(dest => dest.Message, ost => ost.MapFrom(ost => ost.Message));
        
        // Parameters DTO to entity parameters. Each kind fills one slot of
        // BackgroundProcessParameters through its own resolver, here Application, and leaves the
        // other members to name matching.
        CreateMap<ExportPdfApplicationBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.Application, opt => opt.MapFrom<ExportPdfApplicationParametersResolver>());
        // Dashboard PDF exports fill the Dashboard slot through their resolver.
        CreateMap<ExportPdfDashboardBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.Dashboard, opt => opt.MapFrom<ExportPdfDashboardParametersResolver>());
        // Dashboard item PDF exports fill the DashboardItem slot.
        CreateMap<ExportPdfDashboardItemBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.DashboardItem, opt => opt.MapFrom<ExportPdfDashboardItemParametersResolver>());
        // Data exports fill the Applications slot, which covers several applications at once.
        CreateMap<ExportDataApplicationsBackgroundProcessParametersDto, BackgroundProcessParameters>()
            .ForMember(dest => dest.Applications, opt => opt.MapFrom<ExportDataApplicationsParametersResolver>());
        
        // ConstructUsing creates the DTO through its constructor from Id, BackgroundProcessId and
        // Name, instead of through a parameterless constructor.
        CreateMap<BackgroundProcessArtefact, BackgroundProcessArtefactDto>()
            .ConstructUsing(bpa => new BackgroundProcessArtefactDto(bpa.Id, bpa.BackgroundProcessId, bpa.Name));
    }   

    #endregion // Public ZaldeTec.Automapper.BackgroundProcessProfile Constructors
}
