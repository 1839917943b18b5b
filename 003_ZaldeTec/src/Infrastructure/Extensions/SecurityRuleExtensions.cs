/*
 * Turns a security rule of the default type into a DefaultSecurityRuleType by parsing the rule's
 * stored name. A null rule, a non-default rule or a blank name throws ArgumentException, and so
 * does a name that does not parse; there is no fallback value.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Entities;
using System;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class SecurityRuleExtensions
    {
        /// <summary>
        /// Получает тип дефолтного правила безопасности по названию в бд
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static DefaultSecurityRuleType GetDefaultRuleType(this SecurityRule rule)
        {

            if (rule is null || rule.SecurityRuleType != SecurityRuleType.Default || string.IsNullOrWhiteSpace(rule.Name))
            {
                throw new ArgumentException($"Incorrect default security rule");
            }

            // The match is case-sensitive, so "createapp" fails. A numeric name such as "5" still
            // parses, because Enum.TryParse accepts numbers.
            if (!Enum.TryParse(rule.Name, out DefaultSecurityRuleType ruleType))
            {
                throw new ArgumentException($"Rule name '{rule.Name}' does not match any DefaultSecurityRuleType");
            }

            return ruleType;
        }


        /// <summary>
        /// Member names must equal the stored rule names exactly, so renaming a member stops those
        /// rules from parsing.
        /// </summary>
        public enum DefaultSecurityRuleType
        {
            DublicateThemes,
            ReadAllThemes,
            CreateTheme,
            CreateApp,
            CreateSet,
            CreateDashboardsInPublishedApp,
            ReadAllDashboardsInPublishedApp,
            AllRightsToAppInPersonalDirectory,
            CreateSources,
            ExportData,
            Directory,
            ReadAllDatasetsInPublishedApp,
            Owner,
            OwnerPublishDuplicate
        }
    }
}
