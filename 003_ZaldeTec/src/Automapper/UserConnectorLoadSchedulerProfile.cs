/*
 * Maps CronSettings to the UserConnectorLoadScheduler entity and back. Id is ignored, so mapping
 * settings onto an entity keeps its key.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.Dto;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Automapper;

public sealed class UserConnectorLoadSchedulerProfile : Profile
{
    public UserConnectorLoadSchedulerProfile()
    {
        CreateMap<CronSettings, UserConnectorLoadScheduler>()
            .ForMember(x => x.Id, opt => opt.Ignore())
            .ReverseMap();
    }
}
