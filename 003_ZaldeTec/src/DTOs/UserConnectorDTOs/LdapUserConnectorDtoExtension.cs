/*
 * Builds audit-style change lists for an LDAP user connector profile, one record per parameter,
 * each holding the parameter name and its values as strings. ShowDifferenceWithDto compares an old
 * and a new profile field by field and emits a record only for fields that differ.
 * BuildInitialParameters lists every field of a single profile, for the case where there is no
 * earlier version to compare with. Both methods use the same parameter names, including the
 * "CronSettings X" prefix for schedule fields, so their outputs describe the same parameters in
 * the same way. Neither method changes either profile.
 */
using ZaldeTec.Core.SerializationTypes;
using ZALDETEC.ExternalUserImport.DTO;
using ZALDETEC.ExternalUserImport.Dto;

namespace ZaldeTec.DTOs.UserConnectorDTOs;

/// <summary>
/// Extensions methods for <see cref="LdapUserConnector"/>
/// </summary>
public static class LdapUserConnectorDtoExtension
{
    /// <summary>
    /// Returns a collection of the parameters that have changed between two versions of a profile.
    /// </summary>
    /// <param name="oldDto"></param>
    /// <param name="newDto"></param>
    public static IEnumerable<ChangedParameterRecord> ShowDifferenceWithDto(this LdapUserConnector oldDto,
        LdapUserConnector newDto)
    {
        // Records are appended in a fixed order: connector name, IsEnabled, then the LDAP
        // settings, Description, and finally the schedule fields. The list is returned as is, so
        // when the profiles match on every field the caller receives an empty sequence, not null.
        List<ChangedParameterRecord> result = new List<ChangedParameterRecord>();

        // Both profiles and their Connector objects are dereferenced without a null check, so a
        // null oldDto, newDto or Connector throws a NullReferenceException here. nameof keeps only
        // the last identifier, so the recorded name is "Name", not "Connector.Name".
        if (oldDto.Connector.Name != newDto.Connector.Name)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Connector.Name),
                    oldDto.Connector.Name,
                    newDto.Connector.Name
                )
            );
        }

        // Non-string values are stored through ToString(), so a bool becomes "True" or "False" and
        // a port such as 636 becomes "636".
        if (oldDto.Connector.IsEnabled != newDto.Connector.IsEnabled)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Connector.IsEnabled),
                    oldDto.Connector.IsEnabled.ToString(),
                    newDto.Connector.IsEnabled.ToString()
                )
            );
        }

        if (oldDto.IsActiveDirectory != newDto.IsActiveDirectory)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.IsActiveDirectory),
                    oldDto.IsActiveDirectory.ToString(),
                    newDto.IsActiveDirectory.ToString()
                )
            );
        }

        if (oldDto.UseLazyLoad != newDto.UseLazyLoad)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.UseLazyLoad),
                    oldDto.UseLazyLoad.ToString(),
                    newDto.UseLazyLoad.ToString()
                )
            );
        }

        // String fields use string ==, which compares by value and is case-sensitive, so "LDAP01"
        // and "ldap01" count as a change. A null on one side and text on the other also counts,
        // and the null is stored as is.
        if (oldDto.Server != newDto.Server)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Server),
                    oldDto.Server,
                    newDto.Server
                )
            );
        }

        if (oldDto.Port != newDto.Port)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Port),
                    oldDto.Port.ToString(),
                    newDto.Port.ToString()
                )
            );
        }

        if (oldDto.User != newDto.User)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.User),
                    oldDto.User,
                    newDto.User
                )
            );
        }

        if (oldDto.Domain != newDto.Domain)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Domain),
                    oldDto.Domain,
                    newDto.Domain
                )
            );
        }

        if (oldDto.IsSsl != newDto.IsSsl)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.IsSsl),
                    oldDto.IsSsl.ToString(),
                    newDto.IsSsl.ToString()
                )
            );
        }

        if (oldDto.IsTls != newDto.IsTls)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.IsTls),
                    oldDto.IsTls.ToString(),
                    newDto.IsTls.ToString()
                )
            );
        }

        if (oldDto.ProtocolVersion != newDto.ProtocolVersion)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.ProtocolVersion),
                    oldDto.ProtocolVersion.ToString(),
                    newDto.ProtocolVersion.ToString()
                )
            );
        }

        // Enum.GetName records the enum member's name rather than its number. It returns null when
        // the value matches no defined member.
        if (oldDto.BindType != newDto.BindType)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.BindType),
                    Enum.GetName(oldDto.BindType),
                    Enum.GetName(newDto.BindType)
                )
            );
        }

        if (oldDto.SearchBase != newDto.SearchBase)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.SearchBase),
                    oldDto.SearchBase,
                    newDto.SearchBase
                )
            );
        }

        if (oldDto.Query != newDto.Query)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Query),
                    oldDto.Query,
                    newDto.Query
                )
            );
        }

        if (oldDto.UserGroupQuery != newDto.UserGroupQuery)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.UserGroupQuery),
                    oldDto.UserGroupQuery,
                    newDto.UserGroupQuery
                )
            );
        }

        if (oldDto.Timeout != newDto.Timeout)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Timeout),
                    oldDto.Timeout.ToString(),
                    newDto.Timeout.ToString()
                )
            );
        }

        // Because nameof reduces this to "Description", the record name does not say that the
        // field belongs to Connector. The same applies to Name and IsEnabled above.
        if (oldDto.Connector.Description != newDto.Connector.Description)
        {
            result.Add(new ChangedParameterRecord(
                    nameof(oldDto.Connector.Description),
                    oldDto.Connector.Description,
                    newDto.Connector.Description
                )
            );
        }

        // The schedule is an optional nested object. Either side may be null, so it is compared
        // property by property instead of as a single value.
        CronSettings oldCronSettingsDto = oldDto.CronSettings;
        CronSettings newCronSettingsDto = newDto.CronSettings;
        // When the == operator for CronSettings reports the two as equal (for example, both null),
        // the whole block is skipped and no schedule records are produced.
        if (oldCronSettingsDto != newCronSettingsDto)
        {
            // The null-conditional access turns a missing CronSettings into a null value. Removing
            // the schedule then shows up as a change from the old value to null. For example, an
            // old TimeZone "UTC" with a null new CronSettings gives the record ("CronSettings
            // TimeZone", "UTC", null).
            bool? oldIsEnabled = oldCronSettingsDto?.IsEnabled;
            bool? newIsEnabled = newCronSettingsDto?.IsEnabled;
            if (oldIsEnabled != newIsEnabled)
            {
                AddChangedCronSettingsRecord(oldIsEnabled, newIsEnabled, nameof(CronSettings.IsEnabled));
            }

            string? oldTimeZone = oldCronSettingsDto?.TimeZone;
            string? newTimeZone = newCronSettingsDto?.TimeZone;
            if (oldTimeZone != newTimeZone)
            {
                AddChangedCronSettingsRecord(oldTimeZone, newTimeZone, nameof(CronSettings.TimeZone));
            }

            string? oldExpression = oldCronSettingsDto?.Expression;
            string? newExpression = newCronSettingsDto?.Expression;
            if (oldExpression != newExpression)
            {
                AddChangedCronSettingsRecord(oldExpression, newExpression, nameof(CronSettings.Expression));
            }
        }

        // The local function below appends to this same result list, so records it adds are
        // already included when the list is returned.
        return result;

        // Builds the name as "CronSettings " plus the property name, for example "CronSettings
        // Expression". This keeps the schedule's IsEnabled apart from the connector's plain
        // "IsEnabled". Values are converted with ToString(), and a null stays null instead of
        // becoming an empty string.
        void AddChangedCronSettingsRecord(object? oldValue, object? newValue, string propertyName)
        {
            if (oldValue != newValue)
            {
                result.Add(new ChangedParameterRecord(
                        nameof(oldDto.CronSettings) + " " + propertyName,
                        oldValue?.ToString(),
                        newValue?.ToString()
                    )
                );
            }
        }
    }

    /// <summary>
    /// Builds a complete set of parameters for the connector <paramref name="newDto"/>.
    /// </summary>
    /// <param name="newDto"></param>
    public static IEnumerable<ChangedParameterRecord> BuildInitialParameters(this LdapUserConnector newDto)
    {
        // Each entry sets only ParameterName and Value, because an initial profile has no previous
        // value. The sixteen entries in this initializer are always present. Their order is close
        // to, but not the same as, the order in ShowDifferenceWithDto: here Server comes before
        // IsActiveDirectory.
        List<ChangedParameterRecord> result = new()
        {
            new ChangedParameterRecord
            {
                // The names come from nameof in the same way as in ShowDifferenceWithDto, so a
                // record produced here matches the record for the same field when the profile is
                // later changed.
                ParameterName = nameof(newDto.Connector.Name),
                Value = newDto.Connector.Name
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Connector.IsEnabled),
                Value = newDto.Connector.IsEnabled.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Server),
                Value = newDto.Server
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.IsActiveDirectory),
                Value = newDto.IsActiveDirectory.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.UseLazyLoad),
                Value = newDto.UseLazyLoad.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Port),
                Value = newDto.Port.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.User),
                Value = newDto.User
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Domain),
                Value = newDto.Domain
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.IsSsl),
                Value = newDto.IsSsl.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.IsTls),
                Value = newDto.IsTls.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.ProtocolVersion),
                Value = newDto.ProtocolVersion.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.BindType),
                Value = newDto.BindType.ToString()
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.SearchBase),
                Value = newDto.SearchBase
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Query),
                Value = newDto.Query
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.UserGroupQuery),
                Value = newDto.UserGroupQuery
            },
            new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Timeout),
                Value = newDto.Timeout.ToString()
            }
        };

        // Description is added only when it has text. Both null and "" are left out, unlike the
        // other string fields above, which are always listed even when null.
        if (!string.IsNullOrEmpty(newDto.Connector.Description))
        {
            result.Add(new ChangedParameterRecord
            {
                ParameterName = nameof(newDto.Connector.Description),
                Value = newDto.Connector.Description
            });
        }

        // With no schedule, no "CronSettings" entries appear at all. With a schedule, all three of
        // its properties are listed, even when TimeZone or Expression is null.
        if (newDto.CronSettings != null)
        {
            result.Add(new ChangedParameterRecord
            {
                ParameterName = $"{nameof(newDto.CronSettings)} {nameof(newDto.CronSettings.IsEnabled)}",
                Value = newDto.CronSettings.IsEnabled.ToString()
            });

            result.Add(new ChangedParameterRecord
            {
                ParameterName = $"{nameof(newDto.CronSettings)} {nameof(newDto.CronSettings.TimeZone)}",
                Value = newDto.CronSettings.TimeZone
            });

            result.Add(new ChangedParameterRecord
            {
                ParameterName = $"{nameof(newDto.CronSettings)} {nameof(newDto.CronSettings.Expression)}",
                Value = newDto.CronSettings.Expression
            });
        }

        // The result always has at least the sixteen fixed entries. At most one Description entry
        // and three schedule entries are added after them.
        return result;
    }
}
