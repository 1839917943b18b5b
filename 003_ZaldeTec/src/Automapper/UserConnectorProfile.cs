/*
 * Registers AutoMapper maps that move LDAP and OpenID user connectors between database entities,
 * flattened query models, domain objects and view models. Most maps construct the target through
 * its constructor and rebuild the nested base `UserConnector` from the source's own connector
 * fields. Then per-member rules or resolvers fill in what the constructor does not, such as
 * secrets and user counts. Secrets go through encrypt resolvers on the way into entities and
 * decrypt resolvers on the way out. View-model input always gets a settings id of 0 and a
 * connector type fixed by the target map.
 */
using System;
using AutoMapper;
using ZaldeTec.Automapper.Resolvers;
using ZaldeTec.Database.Entities.UserConnectors;
using ZaldeTec.DTOs.UserConnectorDTOs;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.SerializationTypes;
using ZaldeTec.Database.Models.Enums;
using DBEntities = ZaldeTec.Database.Entities;

namespace ZaldeTec.Automapper
{
    /// <summary>
    /// AutoMapper finds and registers this profile's maps; it holds no state of its own.
    /// </summary>
    public sealed class UserConnectorProfile : Profile
    {
        /// <summary>
        /// All maps are declared in this constructor, so every rule here takes effect once the
        /// profile is added to the mapper configuration.
        /// </summary>
        public UserConnectorProfile()
        {
            // Maps the base connector record both ways by matching property names.
            CreateMap<DBEntities.UserConnector, UserConnector>()
                .ReverseMap();

            // Reads a stored LDAP setting into the domain object. AutoMapper applies member rules
            // after `ConstructUsing`, so the resolver's decrypted password replaces the raw stored
            // `Password` given to the constructor. The entity's `BindType` needs an explicit cast
            // to `LdapAuthType`. `CronSettings` comes from the connector's `LoadScheduler`, which
            // is outside the settings row.
            CreateMap<DBEntities.UserConnectors.LdapUserConnectorSetting, LdapUserConnector>()
                .ForMember(x => x.Password, s => s.MapFrom<LdapUserConnectorDecryptPasswordResolver>())
                .ConstructUsing(x => new LdapUserConnector(
                    x.Id,
                    new UserConnector(
                        x.Connector.Id,
                        x.Connector.Name,
                        x.Connector.Description,
                        x.Connector.IsEnabled,
                        x.Connector.Type
                    ),
                    x.IsActiveDirectory,
                    x.UseLazyLoad,
                    x.Server, x.Port, x.User, x.Password, x.Domain, x.IsSsl, x.IsTls,
                    x.ProtocolVersion, (LdapAuthType)x.BindType,
                    x.SearchBase, x.Query, x.UserGroupQuery, x.Timeout,
                    x.EntryAttributes
                ))
                .ForMember(x => x.CronSettings, opt => opt.MapFrom(d => d.Connector.LoadScheduler));

            // The write direction runs the password through the encrypt resolver before it reaches
            // the entity. `Id` is ignored, so mapping onto an existing entity keeps its key and a
            // new entity keeps its default key.
            CreateMap<LdapUserConnector, DBEntities.UserConnectors.LdapUserConnectorSetting>()
                .ForMember(x => x.Password, s => s.MapFrom<LdapUserConnectorEncryptPasswordResolver>())
                .ForMember(x => x.Id, opt => opt.Ignore());

            // The settings id is hard-coded to 0, while the view model's `Id` becomes the
            // connector id. The connector type is always `Ldap`, whatever the form sends. Every
            // LDAP field is read from the nested `Settings`, so a null `Settings` fails here.
            CreateMap<LdapUserConnectorViewModel, LdapUserConnector>()
                .ConstructUsing(x => new LdapUserConnector(
                    0,
                    new UserConnector(
                        x.Id,
                        x.Name,
                        x.Description,
                        x.IsEnabled,
                        UserConnectorType.Ldap
                    ),
                    x.Settings.IsActiveDirectory,
                    x.Settings.UseLazyLoad,
                    x.Settings.Server,
                    x.Settings.Port,
                    x.Settings.User,
                    x.Settings.Password,
                    x.Settings.Domain,
                    x.Settings.IsSsl,
                    x.Settings.IsTls,
                    x.Settings.ProtocolVersion,
                    x.Settings.BindType,
                    x.Settings.SearchBase,
                    x.Settings.Query,
                    x.Settings.UserGroupQuery,
                    x.Settings.Timeout,
                    x.Settings.EntryAttributes
                ));

            // Same construction as the LDAP view-model map, but from the generic input model. The
            // connector type is forced to `Ldap`, so the caller must choose this map only for LDAP
            // input.
            CreateMap<InputUserConnectorViewModel, LdapUserConnector>()
                .ConstructUsing(x => new LdapUserConnector(
                    0,
                    new UserConnector(
                        x.Id,
                        x.Name,
                        x.Description,
                        x.IsEnabled,
                        UserConnectorType.Ldap
                    ),
                    x.Settings.IsActiveDirectory,
                    x.Settings.UseLazyLoad,
                    x.Settings.Server,
                    x.Settings.Port,
                    x.Settings.User,
                    x.Settings.Password,
                    x.Settings.Domain,
                    x.Settings.IsSsl,
                    x.Settings.IsTls,
                    x.Settings.ProtocolVersion,
                    x.Settings.BindType,
                    x.Settings.SearchBase,
                    x.Settings.Query,
                    x.Settings.UserGroupQuery,
                    x.Settings.Timeout,
                    x.Settings.EntryAttributes
                ));

            // Flattens the nested `Connector` into `Connector*` fields and renames `IconPath` to
            // `Icon`. This lets an OpenID setting be read as one flat query row.
            CreateMap<OpenIdUserConnectorSetting, OpenIdConnectorQueryModel>()
                .ForMember(x => x.ConnectorDescription, m => m.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.ConnectorIsEnabled, m => m.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.ConnectorId, m => m.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.ConnectorName, m => m.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.ConnectorType, m => m.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Icon, m => m.MapFrom(x => x.IconPath));

            // LDAP counterpart of the flattening above, with no icon field. The other members map
            // by name.
            CreateMap<LdapUserConnectorSetting, LdapConnectorQueryModel>()
                .ForMember(x => x.ConnectorDescription, m => m.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.ConnectorIsEnabled, m => m.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.ConnectorId, m => m.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.ConnectorName, m => m.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.ConnectorType, m => m.MapFrom(x => x.Connector.Type));

            // Rebuilds the domain object from a flat query row, using `ConnectorId`,
            // `ConnectorName` and the other `Connector*` fields for the base connector.
            // `CronSettings` is still read through `Connector.LoadScheduler`. This map has no
            // decrypt resolver, so `Password` is used exactly as the query model holds it.
            CreateMap<LdapConnectorQueryModel, LdapUserConnector>()
                .ForMember(x => x.CronSettings, opt => opt.MapFrom(d => d.Connector.LoadScheduler))
                .ConstructUsing(qm => new LdapUserConnector(
                    qm.Id,
                    new UserConnector(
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

            // Builds the OpenID DTO from a flat query row. Unlike the entity map below,
            // `ClientSecret` is passed through as the query model holds it, without a resolver.
            CreateMap<OpenIdConnectorQueryModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(qm => new OpenIdUserConnectorDTO(
                    qm.Id,
                    new UserConnector(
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

            // `UsersCount` comes from a resolver, and the name, description, enabled flag, type
            // and `Id` are lifted from the nested connector. `Id` is the connector id, not the
            // settings row id. `Settings` is mapped from the whole source object, which uses the
            // `LdapConnectorSettingViewModel` map.
            CreateMap<LdapUserConnector, LdapUserConnectorViewModel>()
                .ForMember(x => x.UsersCount, s => s.MapFrom<LdapUserConnectorCountResolver>())
                .ForMember(x => x.Name, s => s.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.Description, s => s.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.IsEnabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.Type, s => s.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Id, s => s.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.Settings, s => s.MapFrom(x => x));

            // Ignoring `Password` means the settings view model produced from a domain object
            // never carries the password.
            CreateMap<LdapUserConnector, LdapConnectorSettingViewModel>()
                .ForMember(x => x.Password, s => s.Ignore());

            // Renames `ProtocolVersion` to `LdapVersion` and `BindType` to `LdapAuthType`, and
            // takes `Enabled` from the nested connector. `ReverseMap` registers the opposite
            // direction from these same rules.
            CreateMap<LdapUserConnector, LdapUserConnectorSettings>()
                .ForMember(x => x.Enabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.LdapVersion, s => s.MapFrom(x => x.ProtocolVersion))
                .ForMember(x => x.LdapAuthType, s => s.MapFrom(x => x.BindType))
                .ReverseMap();

            // On the way into the entity, `Icon` becomes `IconPath` and the client secret goes
            // through the encrypt resolver.
            CreateMap<OpenIdUserConnectorDTO, OpenIdUserConnectorSetting>()
                .ForMember(x => x.IconPath, s => s.MapFrom(x => x.Icon))
            .ForMember(x => x.ClientSecret, s => s.MapFrom<OpenIdUserConnectorEncryptSecretResolver>());

            // Mirrors the LDAP entity read: the raw `ClientSecret` given to the constructor is
            // replaced afterwards by the decrypt resolver's result.
            CreateMap<DBEntities.UserConnectors.OpenIdUserConnectorSetting, OpenIdUserConnectorDTO>()
                .ForMember(x => x.ClientSecret, s => s.MapFrom<OpenIdUserConnectorDecryptSecretResolver>())
                .ConstructUsing(x => new OpenIdUserConnectorDTO(
                    x.Id,
                    new UserConnector(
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

            // The OpenID form map passes null as the client secret. The DTO built from this view
            // model therefore never carries a secret, whatever the form holds. As with LDAP, the
            // settings id is 0 and the type is forced to `OpenId`.
            CreateMap<OpenIdUserConnectorViewModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(x => new OpenIdUserConnectorDTO(
                    0,
                    new UserConnector(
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

            // Same layout as the LDAP view-model map: the count comes from a resolver, connector
            // fields are lifted, and `Settings` is mapped from the DTO itself.
            CreateMap<OpenIdUserConnectorDTO, OpenIdUserConnectorViewModel>()
                .ForMember(x => x.UsersCount, s => s.MapFrom<OpenIdUserConnectorCountResolver>())
                .ForMember(x => x.Name, s => s.MapFrom(x => x.Connector.Name))
                .ForMember(x => x.Description, s => s.MapFrom(x => x.Connector.Description))
                .ForMember(x => x.IsEnabled, s => s.MapFrom(x => x.Connector.IsEnabled))
                .ForMember(x => x.Type, s => s.MapFrom(x => x.Connector.Type))
                .ForMember(x => x.Id, s => s.MapFrom(x => x.Connector.Id))
                .ForMember(x => x.Settings, s => s.MapFrom(x => x));

            // Relies only on matching property names, with no renames or ignored members.
            CreateMap<OpenIdUserConnectorDTO, OpenIdConnectorSettingViewModel>();

            // Unlike the OpenID view-model map, this one copies `Settings.ClientSecret` from the
            // generic input into the DTO. The type is forced to `OpenId`, so the caller decides
            // between this map and the LDAP one.
            CreateMap<InputUserConnectorViewModel, OpenIdUserConnectorDTO>()
                .ConstructUsing(x => new OpenIdUserConnectorDTO(
                    0,
                    new UserConnector(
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

            // The scheduling request and the cron settings share property names and are mapped
            // both ways.
            CreateMap<CronSettingsRequest, CronSettings>()
                .ReverseMap();

            CreateMap<DBEntities.UserConnector, UserConnector>()
                .ReverseMap();
        }
    }
}
