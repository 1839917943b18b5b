/*
 * Registers AutoMapper maps that turn a background-process entity paired with a status tuple into
 * a typed DTO, and maps that copy artefact and subscription entities onto instances of the same
 * type. Callers pass the entity and a (status, status text) pair together as one tuple, because
 * these maps read the status from that pair and not from the entity. The profile takes effect only
 * once it is added to an AutoMapper configuration.
 */
using AutoMapper;
using ZaldeTec.DTOs.BackgroundProcessDTOs;
using ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs.ExportPdf;
using ZaldeTec.SerializationTypes.Enums.BackgroundProcess;

namespace ZaldeTec.Automapper;

public class BackgroundProcessProfile : Profile
{
  public BackgroundProcessProfile()
  {
    // Item1 supplies the entity fields, while Item2.Item1 and Item2.Item2 supply the status and
    // its text. Parameters becomes a dashboard-export DTO built from the id and name of the
    // entity's Parameters.Application, or null when that Application is null.
    CreateMap<(Database.Entities.BackgroundProcesses.BackgroundProcess, (BackgroundProcessStatus, string)),
        BackgroundProcessDto<ExportPdfDashboardBackgroundProcessParametersDto>>()
      .ForMember(ost => ost.Id, opt => opt.MapFrom(ost => ost.Item1.Id))
      .ForMember(ost => ost.JobId, opt => opt.MapFrom(ost => ost.Item1.JobId))
      .ForMember(ost => ost.OwnerId, opt => opt.MapFrom(ost => ost.Item1.OwnerId))
      .ForMember(ost => ost.Type, opt => opt.MapFrom(ost => ost.Item1.Type))
      .ForMember(ost => ost.DateTimeStart, opt => opt.MapFrom(ost => ost.Item1.DateTimeStart))
      .ForMember(ost => ost.DateTimeEnd, opt => opt.MapFrom(ost => ost.Item1.DateTimeEnd))
      .ForMember(
        ost => ost.Parameters,
        opt => opt.MapFrom(
          ost => ost.Item1.Parameters.Application != null
            ? new ExportPdfDashboardBackgroundProcessParametersDto(ost.Item1.Parameters.Application.Id,
              ost.Item1.Parameters.Application.Name)
            : null))
      .ForMember(ost => ost.Status, opt => opt.MapFrom(ost => ost.Item2.Item1))
      .ForMember(ost => ost.StatusText, opt => opt.MapFrom(ost => ost.Item2.Item2));

    // Same field layout as the dashboard map, differing only in the parameters DTO type, which is
    // also filled from Parameters.Application.
    CreateMap<(Database.Entities.BackgroundProcesses.BackgroundProcess, (BackgroundProcessStatus, string)),
        BackgroundProcessDto<ExportPdfApplicationBackgroundProcessParametersDto>>()
      .ForMember(
        ost => ost.Id,
        opt => opt.MapFrom(
          ost => ost.Item1.Id))
      .ForMember(
        ost => ost.JobId,
        opt => opt.MapFrom(
          ost => ost.Item1.JobId))
      .ForMember(
        ost => ost.OwnerId,
        opt => opt.MapFrom(
          ost => ost.Item1.OwnerId))
      .ForMember(
        ost => ost.Type,
        opt => opt.MapFrom(
          ost => ost.Item1.Type))
      .ForMember(
        ost => ost.DateTimeStart,
        opt => opt.MapFrom(
          ost => ost.Item1.DateTimeStart))
      .ForMember(
        ost => ost.DateTimeEnd,
        opt => opt.MapFrom(
          ost => ost.Item1.DateTimeEnd))
      .ForMember(
        ost => ost.Parameters,
        opt => opt.MapFrom(
          ost => ost.Item1.Parameters.Application != null
            ? new ExportPdfApplicationBackgroundProcessParametersDto(ost.Item1.Parameters.Application.Id,
              ost.Item1.Parameters.Application.Name)
            : null))
      .ForMember(
        ost => ost.Status,
        opt => opt.MapFrom(
          ost => ost.Item2.Item1))
      .ForMember(
        ost => ost.StatusText,
        opt => opt.MapFrom(
          ost => ost.Item2.Item2));

    // Same-type map for copying an artefact's values onto another instance; Id is ignored, so the
    // destination keeps its own Id instead of taking the source's.
    CreateMap<Database.Entities.BackgroundProcesses.BackgroundProcessArtefact,
        Database.Entities.BackgroundProcesses.BackgroundProcessArtefact>()
      .ForMember(x => x.Id, opt => opt.Ignore());

    // Same pattern for subscriptions: members are copied by name except Id, which the destination
    // keeps.
    CreateMap<Database.Entities.BackgroundProcesses.BackgroundProcessSubscription,
        Database.Entities.BackgroundProcesses.BackgroundProcessSubscription>()
      .ForMember(x => x.Id, opt => opt.Ignore());
  }
}
