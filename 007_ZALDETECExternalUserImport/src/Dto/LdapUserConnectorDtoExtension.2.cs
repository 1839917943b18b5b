/*
 * Turns LDAP connector settings into lists of ChangedParameterRecord entries.
 * ShowDifferenceWithDto compares an existing connector with an edited one field by field. It
 * records old and new text only for fields that differ, so identical connectors yield an empty
 * list. BuildInitialParameters records the current value of each setting for a connector that has
 * nothing to compare against. Both methods use the same parameter names, with schedule fields
 * prefixed by "CronSettings ", so records from either method line up by name.
 */
using System;
using System.Collections.Generic;
using ZaldeTec.Core.SerializationTypes;

namespace ZALDETEC.ExternalUserImport.DTO
{
    public static class LdapUserConnectorDtoExtension
    {
        /// <summary>
        /// Extension on the old connector. Both connectors and their Connector members must be
        /// non-null, because Connector.Name and the other settings are read without null checks.
        /// Records come out in the fixed order of the checks below, ending with the schedule
        /// fields.
        /// </summary>
        public static IEnumerable<ChangedParameterRecord> ShowDifferenceWithDto(this LdapUserConnector oldDto, LdapUserConnector newDto)
        {
            // The local CheckProperties also appends to this list, because it captures it.
            var result = new List<ChangedParameterRecord>();
            if (oldDto.Connector.Name != newDto.Connector.Name)
            { result.Add(new ChangedParameterRecord("Name", oldDto.Connector.Name, newDto.Connector.Name)); }

            if (oldDto.Connector.IsEnabled != newDto.Connector.IsEnabled)
            { result.Add(new ChangedParameterRecord("IsEnabled", oldDto.Connector.IsEnabled.ToString(), newDto.Connector.IsEnabled.ToString())); }

            if (oldDto.IsActiveDirectory != newDto.IsActiveDirectory)
            {
                result.Add(new ChangedParameterRecord("IsActiveDirectory", oldDto.IsActiveDirectory.ToString(), newDto.IsActiveDirectory.ToString()));
            }
            if (oldDto.UseLazyLoad != newDto.UseLazyLoad)
            {
                result.Add(new ChangedParameterRecord("UseLazyLoad", oldDto.UseLazyLoad.ToString(), newDto.UseLazyLoad.ToString()));
            }
            // String settings compare by ordinal value. A change in case alone, such as "Srv" to
            // "srv", is recorded, and so is null versus an empty string.
            if (oldDto.Server != newDto.Server)
            { result.Add(new ChangedParameterRecord("Server", oldDto.Server, newDto.Server)); }

            if (oldDto.Port != newDto.Port)
            { result.Add(new ChangedParameterRecord("Port", oldDto.Port.ToString(), newDto.Port.ToString())); }

            if (oldDto.User != newDto.User)
            { result.Add(new ChangedParameterRecord("User", oldDto.User, newDto.User)); }

            if (oldDto.Domain != newDto.Domain)
            { result.Add(new ChangedParameterRecord("Domain", oldDto.Domain, newDto.Domain)); }

            if (oldDto.IsSsl != newDto.IsSsl)
            { result.Add(new ChangedParameterRecord("IsSsl", oldDto.IsSsl.ToString(), newDto.IsSsl.ToString())); }

            if (oldDto.IsTls != newDto.IsTls)
            { result.Add(new ChangedParameterRecord("IsTls", oldDto.IsTls.ToString(), newDto.IsTls.ToString())); }

            if (oldDto.ProtocolVersion != newDto.ProtocolVersion)
            { result.Add(new ChangedParameterRecord("ProtocolVersion", oldDto.ProtocolVersion.ToString(), newDto.ProtocolVersion.ToString())); }

            // For a defined value, Enum.GetName gives the member name; for a value with no member
            // it gives null. BuildInitialParameters uses ToString instead, which gives the number
            // in that case.
            if (oldDto.BindType != newDto.BindType)
            { result.Add(new ChangedParameterRecord("BindType", Enum.GetName(oldDto.BindType), Enum.GetName(newDto.BindType))); }

            if (oldDto.SearchBase != newDto.SearchBase)
            { result.Add(new ChangedParameterRecord("SearchBase", oldDto.SearchBase, newDto.SearchBase)); }

            if (oldDto.Query != newDto.Query)
            { result.Add(new ChangedParameterRecord("Query", oldDto.Query, newDto.Query)); }

            if (oldDto.UserGroupQuery != newDto.UserGroupQuery)
            { result.Add(new ChangedParameterRecord("UserGroupQuery", oldDto.UserGroupQuery, newDto.UserGroupQuery)); }

            if (oldDto.Timeout != newDto.Timeout)
            { result.Add(new ChangedParameterRecord("Timeout", oldDto.Timeout.ToString(), newDto.Timeout.ToString())); }

            // Description is read from Connector but checked after Timeout, so it appears near the
            // end of the list.
            if (oldDto.Connector.Description != newDto.Connector.Description)
            { result.Add(new ChangedParameterRecord("Description", oldDto.Connector.Description, newDto.Connector.Description)); }

            // Only when the schedule objects differ as a whole are the three fields checked one by
            // one. The null-conditional reads treat a missing schedule as null in every field.
            // Adding a schedule where there was none therefore records each field that has a value
            // in the new schedule, with a null old value.
            if (oldDto.CronSettings != newDto.CronSettings)
            {
                if (oldDto.CronSettings?.IsEnabled != newDto.CronSettings?.IsEnabled)
                {
                    CheckProperties(oldDto.CronSettings?.IsEnabled, newDto.CronSettings?.IsEnabled, "IsEnabled");
                }

                if (oldDto.CronSettings?.TimeZone != newDto.CronSettings?.TimeZone)
                {
                    CheckProperties(oldDto.CronSettings?.TimeZone, newDto.CronSettings?.TimeZone, "TimeZone");
                }

                if (oldDto.CronSettings?.Expression != newDto.CronSettings?.Expression)
                {
                    CheckProperties(oldDto.CronSettings?.Expression, newDto.CronSettings?.Expression, "Expression");
                }
            }
            return result;

            // Used by the three schedule checks. It adds one record named with the "CronSettings "
            // prefix, for example "CronSettings TimeZone". Each side is turned into text with a
            // null-safe ToString, so a missing side stays null.
            void CheckProperties(object oldValue, object newValue, string propertyName)
            {
                    if (oldValue != newValue)
                    {
                        result.Add(new ChangedParameterRecord($"CronSettings {propertyName}", oldValue?.ToString(), newValue?.ToString()));
                    }               
            }
        }

        /// <summary>
        /// Used when there is no earlier connector to compare against. Each record is built with
        /// the parameterless constructor and gets only ParameterName and Value.
        /// </summary>
        public static IEnumerable<ChangedParameterRecord> BuildInitialParameters(this LdapUserConnector newDto)
        {
            // These sixteen settings are recorded every time, even when a string value is null.
            // Server comes before IsActiveDirectory here, an order that differs from the diff.
            var initialParameters = new List<ChangedParameterRecord>()
            {
                new ChangedParameterRecord() { ParameterName = "Name", Value = newDto.Connector.Name },
                new ChangedParameterRecord() { ParameterName = "IsEnabled", Value = newDto.Connector.IsEnabled.ToString() },
                new ChangedParameterRecord() { ParameterName = "Server", Value = newDto.Server },
                new ChangedParameterRecord() { ParameterName = "IsActiveDirectory", Value = newDto.IsActiveDirectory.ToString() },
                new ChangedParameterRecord() { ParameterName = "UseLazyLoad", Value = newDto.UseLazyLoad.ToString() },
                new ChangedParameterRecord() { ParameterName = "Port", Value = newDto.Port.ToString() },
                new ChangedParameterRecord() { ParameterName = "User", Value = newDto.User },
                new ChangedParameterRecord() { ParameterName = "Domain", Value = newDto.Domain },
                new ChangedParameterRecord() { ParameterName = "IsSsl", Value = newDto.IsSsl.ToString() },
                new ChangedParameterRecord() { ParameterName = "IsTls", Value = newDto.IsTls.ToString() },
                new ChangedParameterRecord() { ParameterName = "ProtocolVersion", Value = newDto.ProtocolVersion.ToString() },
                new ChangedParameterRecord() { ParameterName = "BindType", Value = newDto.BindType.ToString() },
                new ChangedParameterRecord() { ParameterName = "SearchBase", Value = newDto.SearchBase },
                new ChangedParameterRecord() { ParameterName = "Query", Value = newDto.Query },
                new ChangedParameterRecord() { ParameterName = "UserGroupQuery", Value = newDto.UserGroupQuery },
                new ChangedParameterRecord() { ParameterName = "Timeout", Value = newDto.Timeout.ToString() },
            };

            // Description is left out when it is null or empty. The diff, by contrast, does record
            // a change from null to empty.
            if(!string.IsNullOrEmpty(newDto.Connector.Description)) 
            {
                initialParameters.Add(new ChangedParameterRecord() { ParameterName = "Description", Value = newDto.Connector.Description });
            }

            // The three schedule records are added together or not at all. A connector without
            // CronSettings yields 16 records, or 17 with a description.
            if (newDto.CronSettings != null)
            {
                initialParameters.Add(new ChangedParameterRecord() { ParameterName = "CronSettings IsEnabled", Value = newDto.CronSettings.IsEnabled.ToString() });
                initialParameters.Add(new ChangedParameterRecord() { ParameterName = "CronSettings TimeZone", Value = newDto.CronSettings.TimeZone });
                initialParameters.Add(new ChangedParameterRecord() { ParameterName = "CronSettings Expression", Value = newDto.CronSettings.Expression });
            }

            return initialParameters;
        }
    }
}
