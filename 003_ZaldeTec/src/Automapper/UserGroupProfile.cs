/*
 * AutoMapper profile that converts user groups between the Group entity, UserGroupDto,
 * UserGroupViewModel and the import types InputUserGroupRequest and ActiveDirectoryGroupData.
 * DTO-to-entity mapping ignores Id and uses ActiveDirectorySidResolver, while DTO-to-view-model
 * mapping uses ConnectorNamesResolver.
 */
using AutoMapper;
using ZALDETEC.ExternalUserImport.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.UserGroup;

namespace ZaldeTec.Automapper;

public sealed class UserGroupProfile : Profile
{
    public UserGroupProfile()
    {
        // Ignoring Id means mapping a DTO onto an existing Group never changes the entity's key.
        CreateMap<UserGroupDto, Group>()
            .ForMember(dest => dest.ActiveDirectorySid, opt => opt.MapFrom<ActiveDirectorySidResolver>())
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        CreateMap<Group, UserGroupDto>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(g => g.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(g => g.Name))
            .ForMember(dest => dest.Description, opt => opt.MapFrom(g => g.Description))
            .ForMember(dest => dest.ActiveDirectorySid, opt => opt.MapFrom(g => g.ActiveDirectorySid));

        CreateMap<UserConnector, ConnectorDto>()
            .ForMember(dest => dest.Id, opt => opt.MapFrom(x => x.Id))
            .ForMember(dest => dest.Name, opt => opt.MapFrom(x => x.Name))
            .ForMember(dest => dest.Type, opt => opt.MapFrom(x => x.Type));

        CreateMap<UserGroupDto, UserGroupViewModel>()
            .ForMember(dest => dest.Connectors, opt => opt.MapFrom<ConnectorNamesResolver>())
            .ForMember(dest => dest.ConnectorType, opt => opt.MapFrom(c => c.ConnectorType));

        // The DTO is constructed with Id 0. AutoMapper can still fill other matching members after
        // construction.
        CreateMap<InputUserGroupRequest, UserGroupDto>()
            .ConstructUsing(dest => new UserGroupDto
            {
                Id = 0,
                Name = dest.Name,
                Description = dest.Description
            });

        // Description is forced to an empty string, and the group's Sid becomes
        // ActiveDirectorySid.
        CreateMap<ActiveDirectoryGroupData, UserGroupDto>()
            .ConstructUsing(dest => new UserGroupDto
            {
                Id = 0,
                Name = dest.Name,
                Description = "",
                ActiveDirectorySid = dest.Sid
            });
    }

    public sealed class ConnectorNamesResolver : IValueResolver<UserGroupDto, UserGroupViewModel, List<string>>
    {
        public List<string> Resolve(UserGroupDto source, UserGroupViewModel destination, List<string> destMember,
            ResolutionContext context)
        {
            // A null Connectors collection yields null, not an empty list. Names are sorted, so
            // connectors "B" and "A" give ["A", "B"].
            return source.Connectors?.OrderBy(x => x.Name)?.Select(c => c.Name)?.ToList();
        }
    }

    public sealed class ActiveDirectorySidResolver : IValueResolver<UserGroupDto, Group, string>
    {
        /// <summary>
        /// If the incoming SID is empty and the Group already has "S-1", "S-1" is kept. Otherwise
        /// the source value wins, including when both are empty.
        /// </summary>
        public string Resolve(UserGroupDto source, Group destination, string destMember, ResolutionContext context)
        {
            // for imported users don't overwrite existing sid with empty value
            return string.IsNullOrEmpty(source.ActiveDirectorySid) && !string.IsNullOrEmpty(destination.ActiveDirectorySid) ? destination.ActiveDirectorySid : source.ActiveDirectorySid;
        }
    }
}
