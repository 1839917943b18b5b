/*
 * Turns an LdapUserConnector into lists of ChangedParameterRecord entries. ShowDifferenceWithDto
 * compares two connector snapshots field by field and records only the fields whose values differ,
 * as a name, the old text and the new text. BuildInitialParameters lists the current values of one
 * snapshot, with no old value. Both use the same parameter names, including the "CronSettings "
 * prefix, so records from creation and from later edits name fields alike. Records come out in the
 * fixed order in which the checks are written.
 */
using System;
using System.Collections.Generic;
using ZALDETEC.ExternalUserImport.Dto;
using ZALDETEC.ExternalUserImport.Enums;

namespace ZALDETEC.ExternalUserImport.DTO;

using System.Collections.Generic;

public static class LdapUserConnectorDtoExtension
{
    /// <summary>
    /// Both arguments and their Connector must be non-null, because Connector properties are read
    /// without null checks. Fields passed through without ToString, such as Server or Query, are
    /// compared with !=; for strings that compares values, so null versus "" counts as a change. A
    /// pair with no differences returns an empty list, not null.
    /// </summary>
    public static IEnumerable<ZaldeTec.Core.SerializationTypes.ChangedParameterRecord> ShowDifferenceWithDto(
        this LdapUserConnector oldDto, LdapUserConnector newDto)
    {
        var result = new List<ZaldeTec.Core.SerializationTypes.ChangedParameterRecord>();

        // Основные получения изменений
        if (oldDto.Connector.Name != newDto.Connector.Name)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Name", oldDto.Connector.Name,
                newDto.Connector.Name));
        // Non-string fields are written through ToString, so a bool toggle is recorded as "False"
        // and "True".
        if (oldDto.Connector.IsEnabled != newDto.Connector.IsEnabled)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("IsEnabled",
                oldDto.Connector.IsEnabled.ToString(), newDto.Connector.IsEnabled.ToString()));
        if (oldDto.IsActiveDirectory != newDto.IsActiveDirectory)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("IsActiveDirectory",
                oldDto.IsActiveDirectory.ToString(),
                newDto.IsActiveDirectory.ToString()));
        if (oldDto.UseLazyLoad != newDto.UseLazyLoad)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("UseLazyLoad",
                oldDto.UseLazyLoad.ToString(),
                newDto.UseLazyLoad.ToString()));
        if (oldDto.Server != newDto.Server)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Server", oldDto.Server,
                newDto.Server));
        if (oldDto.Port != newDto.Port)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Port", oldDto.Port.ToString(),
                newDto.Port.ToString()));
        if (oldDto.User != newDto.User)
            result.Add(
                new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("User", oldDto.User, newDto.User));
        if (oldDto.Domain != newDto.Domain)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Domain", oldDto.Domain,
                newDto.Domain));
        if (oldDto.IsSsl != newDto.IsSsl)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("IsSsl",
                oldDto.IsSsl.ToString(), newDto.IsSsl.ToString()));
        if (oldDto.IsTls != newDto.IsTls)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("IsTls",
                oldDto.IsTls.ToString(), newDto.IsTls.ToString()));
        if (oldDto.ProtocolVersion != newDto.ProtocolVersion)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("ProtocolVersion",
                oldDto.ProtocolVersion.ToString(), newDto.ProtocolVersion.ToString()));
        // BindType is rendered with Enum.GetName, which gives the LdapAuthType member name such as
        // "Simple"; a value outside the enum yields null.
        if (oldDto.BindType != newDto.BindType)
        {
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("BindType",
                Enum.GetName(typeof(LdapAuthType), oldDto.BindType),
                Enum.GetName(typeof(LdapAuthType), newDto.BindType)));
        }

        if (oldDto.SearchBase != newDto.SearchBase)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("SearchBase", oldDto.SearchBase,
                newDto.SearchBase));
        if (oldDto.Query != newDto.Query)
            result.Add(
                new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Query", oldDto.Query, newDto.Query));
        
        if (oldDto.UserGroupQuery != newDto.UserGroupQuery)
            result.Add(
                new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("UserGroupQuery", oldDto.UserGroupQuery, newDto.UserGroupQuery));
        
        if (oldDto.Timeout != newDto.Timeout)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Timeout",
                oldDto.Timeout.ToString(), newDto.Timeout.ToString()));

        if (oldDto.Connector.Description != newDto.Connector.Description)
            result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord("Description",
                oldDto.Connector.Description, newDto.Connector.Description));

        // Cron settings are optional and may be null on either side, so they are compared as a
        // whole first and then property by property.
        var oldCron = oldDto.CronSettings;
        var newCron = newDto.CronSettings;
        // The block is skipped when both sides are null or are the same object. Whether two
        // distinct objects with identical values are skipped depends on the equality their type
        // defines; if they are not skipped, the property checks below still add nothing.
        if (oldCron != newCron)
        {
            // The null-conditional reads turn a missing settings object into null values, so
            // adding or removing cron settings reports every property as changing to or from null.
            // For example, an old value of null and a new enabled setting give "CronSettings
            // IsEnabled" going from null to "True".
            var oldIsEnabled = oldCron?.IsEnabled;
            var newIsEnabled = newCron?.IsEnabled;
            // This local helper captures result. object.Equals tolerates nulls and compares boxed
            // values by content, and nameof supplies the bare property name that is appended after
            // "CronSettings ".
            void AddCronChange(object oldValue, object newValue, string propertyName)
            {
                if (!Equals(oldValue, newValue))
                {
                    result.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord(
                        $"CronSettings {propertyName}",
                        oldValue?.ToString(),
                        newValue?.ToString()
                    ));
                }
            }
            
            if (oldIsEnabled != newIsEnabled)
            {
                AddCronChange(oldIsEnabled, newIsEnabled, nameof(oldCron.IsEnabled));
            }

            // TimeZone and Expression follow the same pattern. The outer != and the helper's
            // Equals test the same thing, so each differing property yields exactly one record.
            if (oldCron?.TimeZone != newCron?.TimeZone)
            {
                AddCronChange(oldCron?.TimeZone, newCron?.TimeZone, nameof(oldCron.TimeZone));
            }
            if (oldCron?.Expression != newCron?.Expression)
            {
                AddCronChange(oldCron?.Expression, newCron?.Expression, nameof(oldCron.Expression));
            }
        }

        return result;
    }

    /// <summary>
    /// Produces the full parameter set for a newly created connector, using the parameterless
    /// record constructor with only ParameterName and Value set. The sixteen fixed entries are
    /// always present, and the optional ones can raise the total to at most twenty.
    /// </summary>
    public static IEnumerable<ZaldeTec.Core.SerializationTypes.ChangedParameterRecord> BuildInitialParameters(this LdapUserConnector newDto)
    {
        var changes = new List<ZaldeTec.Core.SerializationTypes.ChangedParameterRecord>
        {
            new () {ParameterName = "Name", Value = newDto.Connector.Name},
            new () {ParameterName = "IsEnabled", Value = newDto.Connector.IsEnabled.ToString()},
            new () {ParameterName = "Server", Value = newDto.Server},
            new () {ParameterName = "IsActiveDirectory", Value = newDto.IsActiveDirectory.ToString()},
            new () {ParameterName = "UseLazyLoad", Value = newDto.UseLazyLoad.ToString()},
            new () {ParameterName = "Port", Value = newDto.Port.ToString()},
            new () {ParameterName = "User", Value = newDto.User},
            new () {ParameterName = "Domain", Value = newDto.Domain},
            new () {ParameterName = "IsSsl", Value = newDto.IsSsl.ToString()},
            new () {ParameterName = "IsTls", Value = newDto.IsTls.ToString()},
            new () {ParameterName = "ProtocolVersion", Value = newDto.ProtocolVersion.ToString()},
            new () {ParameterName = "BindType", Value = newDto.BindType.ToString()},
            new () {ParameterName = "SearchBase", Value = newDto.SearchBase},
            new () {ParameterName = "Query", Value = newDto.Query},
            new () {ParameterName = "UserGroupQuery", Value = newDto.UserGroupQuery},
            new () {ParameterName = "Timeout", Value = newDto.Timeout.ToString()},
        };
        
        // Опциональные параметры
        if (!string.IsNullOrEmpty(newDto.Connector.Description))
            changes.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord { ParameterName = "Description", Value = newDto.Connector.Description });
        
        // When cron settings exist, all three properties are listed, even if TimeZone or
        // Expression is null. With no settings, none are listed, which matches the diff treating
        // missing settings as null values.
        if (newDto.CronSettings != null)
        {
            changes.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord { ParameterName = "CronSettings IsEnabled", Value = newDto.CronSettings.IsEnabled.ToString() });
            changes.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord { ParameterName = "CronSettings TimeZone", Value = newDto.CronSettings.TimeZone });
            changes.Add(new ZaldeTec.Core.SerializationTypes.ChangedParameterRecord { ParameterName = "CronSettings Expression", Value = newDto.CronSettings.Expression });
        }

        return changes;
    }
}
