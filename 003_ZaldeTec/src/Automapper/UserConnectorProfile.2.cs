/*
 * Registers AutoMapper conversions for user connectors. They run between the stored LDAP and
 * OpenId settings entities, the ExternalUserImport DTOs, flat query models and the web view
 * models. Most maps to a DTO use ConstructUsing to call the full constructor, passing the shared
 * connector fields as a nested UserConnector. Passwords and client secrets go through decrypt
 * resolvers when read from a settings entity and through encrypt resolvers when written back to
 * one. Maps from view models pass 0 as the settings id and reuse the view model's Id as the
 * connector id.
 */
using System;
using AutoMapper;
using ZALDETEC.ExternalUserImport.DTO;
using ZaldeTec.Automapper.Resolvers;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;
using ZALDETEC.ExternalUserImport.Utils;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZaldeTec.Models;
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.UserConnectors;

namespace ZaldeTec.Automapper
{
    /// <summary>
    /// AutoMapper picks up these registrations when the profile is added to a mapper configuration;
    /// nothing here runs a mapping itself.
    /// </summary>
    public sealed class UserConnectorProfile : Profile
    {
        public UserConnectorProfile()
        {
            // ReverseMap also registers the opposite direction, matching members by name both
            // ways.
            CreateMap<Models.UserConnector, ZALDETEC.ExternalUserImport.Dto.UserConnector>()
                .ReverseMap();

            // The constructor takes the connector fields from the entity's Connector navigation
            // and casts the stored BindType to LdapAuthType. After construction, the Password
            // member is replaced by the decrypt resolver's result. CronSettings are resolved from
            // Connector.LoadScheduler.
            CreateMap<LdapUserConnectorSetting, LdapUserConnector>()
                .ForMember(x => x.Password, s => s.MapFrom<LdapUserConnectorDecryptPasswordResolver>())
                .ConstructUsing(x => new LdapUserConnector(x.Id, new ZALDETEC.ExternalUserImport.Dto.UserConnector(x.Connector.Id, x.Connector.Name, x.Connector.Description,
                        x.Connector.IsEnabled, x.Connector.Type),
                    x.IsActiveDirectory, x.UseLazyLoad, x.Server, x.Port, x.User, x.Password, x.Domain, x.IsSsl, x.IsTls, x.ProtocolVersion, (LdapAuthType) x.BindType,
                    x.SearchBase, x.Query, x.UserGroupQuery, x.Timeout, x.EntryAttributes))
                .ForMember(x => x.CronSettings, opt => opt.MapFrom<UserConnectorLoadScheduler>(d => d.Connector.LoadScheduler));

            // Password is re-encrypted by the resolver on the way back to the entity. Id is
            // ignored, so mapping onto an existing entity keeps that entity's key instead of
            // taking the DTO's id.
            CreateMap<LdapUserConnector, LdapUserConnectorSetting>()
                .ForMember(x => x.Password, s => s.MapFrom<LdapUserConnectorEncryptPasswordResolver>())
                .ForMember(x => x.Id, opt => opt.Ignore());

            // The settings id is 0 and the view model's own Id becomes the connector id. The type
            // is fixed to Ldap whatever the source says. BindType is passed without the cast that
            // the entity map needs.
            CreateMap<LdapUserConnectorViewModel, LdapUserConnector>()
                .ConstructUsing(x => new LdapUserConnector(0, new ZALDETEC.ExternalUserImport.Dto.UserConnector(x.Id, x.Name, x.Description, x.IsEnabled, UserConnectorType.Ldap),
                    x.Settings.IsActiveDirectory, x.Settings.UseLazyLoad, x.Settings.Server, x.Settings.Port, x.Settings.User, x.Settings.Password, x.Settings.Domain, x.Settings.IsSsl,
                    x.Settings.IsTls, x.Settings.ProtocolVersion, x.Settings.BindType, x.Settings.SearchBase, x.Settings.Query, x.Settings.UserGroupQuery, x.Settings.Timeout,
                    x.Settings.EntryAttributes));

            // Same construction as the LDAP view model map. The input model's Settings also
            // carries OpenId fields, read by the map to OpenIdUserConnectorDTO below, so one input
            // type feeds both connector kinds.
            CreateMap<InputUserConnectorViewModel, LdapUserConnector>()
                .ConstructUsing(x => new LdapUserConnector(0,
                    new ZALDETEC.ExternalUserImport.Dto.UserConnector(x.Id, x.Name, x.Description, x.IsEnabled,
                        UserConnectorType.Ldap),
                    x.Settings.IsActiveDirectory, x.Settings.UseLazyLoad, x.Settings.Server, x.Settings.Port,
                    x.Settings.User, x.Settings.Password, x.Settings.Domain, x.Settings.IsSsl,
                    x.Settings.IsTls, x.Settings.ProtocolVersion, x.Settings.BindType, x.Settings.SearchBase,
                    x.Settings.Query, x.Settings.UserGroupQuery, x.Settings.Timeout,
                    x.Settings.EntryAttributes));


            // Flattens the nested connector into Connector-prefixed members for the query model,
            // and renames IconPath to Icon.
            CreateMap<OpenIdUserConnectorSetting, OpenIdConnectorQueryModel>()
                .ForMember(x => x.ConnectorDescription, m => m.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.ConnectorIsEnabled, m => m.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.ConnectorId, m => m.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.ConnectorName, m => m.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.ConnectorType, m => m.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Icon, m => m.MapFrom(x => x.IconPath));

            // LDAP counterpart of the flattening above, without an icon.
            CreateMap<LdapUserConnectorSetting, LdapConnectorQueryModel>()
                .ForMember(x => x.ConnectorDescription, m => m.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.ConnectorIsEnabled, m => m.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.ConnectorId, m => m.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.ConnectorName, m => m.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.ConnectorType, m => m.MapFrom(x => x.Connector.Type));

            // Rebuilds the domain connector from the flat Connector* members, while CronSettings
            // still read d.Connector.LoadScheduler from the nested object. Password is passed
            // exactly as held in the query model; no decrypt resolver applies on this path.
            CreateMap<LdapConnectorQueryModel, LdapUserConnector>()
                .ForMember(x => x.CronSettings, opt => opt.MapFrom<UserConnectorLoadScheduler>(d => d.Connector.LoadScheduler))
                .ConstructUsing(qm => new LdapUserConnector(
                            qm.Id,
                            new ZALDETEC.ExternalUserImport.Dto.UserConnector(
                                qm.ConnectorId, 
                                qm.ConnectorName,
                                qm.ConnectorDescription,
                                qm.ConnectorIsEnabled,
                                qm.ConnectorType
                                ),
                            qm.IsActiveDirectory, 
                            qm.UseLazyLoad, 
                            qm.Server, 
                            qm.Port, 
                            qm.User, 
                            qm.Password,
                            qm.Domain,
                            qm.IsSsl,
                            qm.IsTls,
                            qm.ProtocolVersion,
                            qm.BindType,
                            qm.SearchBase,
                            qm.Query,
                            qm.UserGroupQuery,
                            qm.Timeout,
                            qm.EntryAttributes
                        ));

            // ClientSecret is copied as held in the query model, with no resolver, unlike the
            // entity map that follows.
            CreateMap<OpenIdConnectorQueryModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(qm => new OpenIdUserConnectorDTO(
                            qm.Id,
                            new ZALDETEC.ExternalUserImport.Dto.UserConnector(
                                qm.ConnectorId,
                                qm.ConnectorName,
                                qm.ConnectorDescription,
                                qm.ConnectorIsEnabled,
                                qm.ConnectorType
                                ),
                            qm.Url,
                            qm.UseForceRedirect,
                            qm.Icon,
                            qm.Title,
                            qm.ClientId,
                            qm.ClientSecret,
                            qm.Key,
                            qm.RedirectDelay,
                            qm.RedirectUriHost,
                            qm.EntryAttributes
                        ));

            // The constructor receives the raw ClientSecret, which the decrypt resolver then
            // overwrites. IconPath feeds the DTO's Icon parameter.
            CreateMap<OpenIdUserConnectorSetting, OpenIdUserConnectorDTO>()
                .ForMember(x => x.ClientSecret, s => s.MapFrom<OpenIdUserConnectorDecryptSecretResolver>())
                .ConstructUsing(x => new OpenIdUserConnectorDTO(x.Id, new ZALDETEC.ExternalUserImport.Dto.UserConnector(
                        x.Connector.Id,
                        x.Connector.Name,
                        x.Connector.Description,
                        x.Connector.IsEnabled,
                        x.Connector.Type
                    ),
                    x.Url,
                    x.UseForceRedirect,
                    x.IconPath,
                    x.Title,
                    x.ClientId,
                    x.ClientSecret,
                    x.Key,
                    x.RedirectDelay,
                    x.RedirectUriHost,
                    x.EntryAttributes
                ));

            // ClientSecret is passed as null, so a DTO built from this view model never carries a
            // secret. Any value in Settings is not read here.
            CreateMap<OpenIdUserConnectorViewModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(x => new OpenIdUserConnectorDTO(0, new ZALDETEC.ExternalUserImport.Dto.UserConnector(
                        x.Id,
                        x.Name,
                        x.Description,
                        x.IsEnabled,
                        UserConnectorType.OpenId
                    ),
                    x.Settings.Url,
                    x.Settings.UseForceRedirect,
                    x.Settings.Icon,
                    x.Settings.Title,
                    x.Settings.ClientId,
                    null,
                    x.Settings.Key,
                    x.Settings.RedirectDelay,
                    x.Settings.RedirectUriHost,
                    x.Settings.EntryAttributes
                ));

            // Purely name-based, and used by the Settings member of the next map.
            CreateMap<OpenIdUserConnectorDTO, OpenIdConnectorSettingViewModel>();
            // Lifts the connector's name, description, flag, type and id to the top level.
            // UsersCount comes from a resolver. Settings maps the whole DTO through the settings
            // view model map above.
            CreateMap<OpenIdUserConnectorDTO, OpenIdUserConnectorViewModel>()
                .ForMember(x => x.UsersCount, s => s.MapFrom<OpenIdUserConnectorCountResolver>())
                .ForMember(x => x.Name, s => s.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.Description, s => s.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.IsEnabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.Type, s => s.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Id, s => s.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.Settings, s => s.MapFrom(x => x));

            // Icon is renamed back to IconPath and the secret is encrypted by the resolver. Id is
            // not ignored here, unlike the LDAP entity map, so it is mapped by name.
            CreateMap<OpenIdUserConnectorDTO, OpenIdUserConnectorSetting>()
                .ForMember(x => x.IconPath, s => s.MapFrom(x => x.Icon))
                .ForMember(x => x.ClientSecret, s => s.MapFrom<OpenIdUserConnectorEncryptSecretResolver>());

            // Unlike the OpenId view model map, this one takes ClientSecret from the input
            // settings. A DTO built from input therefore can hold a secret, which the entity map
            // encrypts.
            CreateMap<InputUserConnectorViewModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(x => new OpenIdUserConnectorDTO(0, new ZALDETEC.ExternalUserImport.Dto.UserConnector(
                        x.Id,
                        x.Name,
                        x.Description,
                        x.IsEnabled,
                        UserConnectorType.OpenId
                    ),
                    x.Settings.Url,
                    x.Settings.UseForceRedirect,
                    x.Settings.Icon,
                    x.Settings.Title,
                    x.Settings.ClientId,
                    x.Settings.ClientSecret,
                    x.Settings.Key,
                    x.Settings.RedirectDelay,
                    x.Settings.RedirectUriHost,
                    x.Settings.EntryAttributes
                ));

            // Same shape as the OpenId view model map. Settings is filled from the whole connector
            // through the LdapConnectorSettingViewModel map below.
            CreateMap<LdapUserConnector, LdapUserConnectorViewModel>()
                .ForMember(x => x.UsersCount, s => s.MapFrom<LdapUserConnectorCountResolver>())
                .ForMember(x => x.Name, s => s.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.Description, s => s.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.IsEnabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.Type, s => s.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Id, s => s.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.Settings, s => s.MapFrom(x => x));

            // Password is ignored, so the settings view model never receives the connector's
            // password from this map.
            CreateMap<LdapUserConnector, LdapConnectorSettingViewModel>()
                .ForMember(x => x.Password, s => s.Ignore());

            // Cron request and settings types convert both ways by member name.
            CreateMap<CronSettingsRequest, CronSettings>()
                .ReverseMap();
        
            // Renames three members: Enabled comes from the nested connector, LdapVersion from
            // ProtocolVersion and LdapAuthType from BindType. The rest match by name, and
            // ReverseMap registers the other direction as well.
            CreateMap<LdapUserConnector, LdapUserConnectorSettings>()
                .ForMember(x => x.Enabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.LdapVersion, s => s.MapFrom(x => x.ProtocolVersion))
                .ForMember(x => x.LdapAuthType, s => s.MapFrom(x => x.BindType))
                .ReverseMap();
        
            CreateMap<Models.UserConnector, ZALDETEC.ExternalUserImport.Dto.UserConnector>()
                .ReverseMap();
        }
    }
}
