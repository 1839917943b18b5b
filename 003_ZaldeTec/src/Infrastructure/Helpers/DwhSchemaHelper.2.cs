/*
 * Parses and checks the naming conventions used for warehouse schemas and tables: source schema
 * names with a data source id suffix, dataset table names, temporary technical tables, and shadow
 * or section access schemas. It also builds derived schema names and returns a sorted copy of a
 * schema tree.
 */
using System.Text.RegularExpressions;
using Npgsql;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Constants;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.DataHandlers.Configuration;
using ZaldeTec.DataHandlers.Implementation.PostgreSQLDataHandler;
using ZaldeTec.ViewModels.DataSource;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class DwhSchemaHelper
    {
        public static (string SchemaName, int DataSourceId)? ParseSchemaNameOrDefault(string schemaName)
        {
            // The name group is greedy, so the id comes from the last _datasource_ segment:
            // Sales_datasource_3 gives (sales, 3), and a_datasource_1_datasource_2 gives
            // (a_datasource_1, 2). Only the name part is lower-cased.
            var match = Regex.Match(schemaName, @"^(.+)_datasource_(\d+)$");

            return !match.Success ? null : (match.Groups[1].Value.ToLower(), int.Parse(match.Groups[2].Value));
        }

        public static int? ParseDataSetIdFromTableNameOrNull(string tableName)
        {
            // Only an exact dataset_<digits> name matches, so dataset_42 gives 42 while
            // dataset_42_new gives null.
            var match = Regex.Match(tableName, @"^dataset_(\d+)$");

            return match.Success
                ? int.Parse(match.Groups[1].Value)
                : null;
        }
        
        public static bool CheckIsTempTechTable(string tableName)
        {
            // All three patterns are anchored and case-sensitive: datasource_5,
            // preview_datasource_5 and dataset_5_new count as technical tables.
            if (Regex.IsMatch(tableName, @"^datasource_\d+$")) return true;

            if (Regex.IsMatch(tableName, @"^preview_datasource_\d+$")) return true;

            return Regex.IsMatch(tableName, @"^dataset_\d+_new$");
        }

        public static List<DataSourceSchemaTreeViewModel> SortSchemaTreeByAliases(List<DataSourceSchemaTreeViewModel> schemaTree)
        {
            if (schemaTree == null) return null;

            // Builds new view models instead of reordering the input. Schemas and their tables are
            // ordered by Alias, falling back to Name, while fields keep their original order and
            // null collections stay null.
            return schemaTree.Select(node => new DataSourceSchemaTreeViewModel()
            {
                Alias = node.Alias,
                Name = node.Name,
                Tables = node.Tables?
                             .Select(nt => new SchemaTableViewModel()
                             {
                                 Alias = nt.Alias,
                                 Fields = nt.Fields?.Select(ntf => new SchemaFieldViewModel()
                                 {
                                     Keys = ntf.Keys?.ToList(),
                                     Name = ntf.Name,
                                     Type = ntf.Type
                                 }).ToList(),
                                 Name = nt.Name
                             })
                             .OrderBy(sc => sc.Alias ?? sc.Name).ToList()
            }).OrderBy(sc => sc.Alias ?? sc.Name).ToList();
        }


        public static bool CheckSchemaNameForStoringShadowTables(string schemaName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(schemaName);

            // Ordinal suffix check, so case must match exactly. "x_ZaldeTecShadowTables" passes.
            return schemaName.EndsWith("ZaldeTecShadowTables", StringComparison.Ordinal);
        }

        public static bool CheckSchemaNameForSectionAccessTables(string schemaName)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(schemaName);

            // Uses the same ordinal, case-sensitive suffix rule as the shadow tables check.
            return schemaName.EndsWith("ZaldeTecSectionAccessTables", StringComparison.Ordinal);
        }

        /// <summary>
        /// <para>Шаблон названия для схем с именем, зависящем от набора данных (например, cache или log схемы).
        /// Состоит из имени схемы с данными и постфикса с необходимой специфичной информацией</para>
        /// </summary>
        public static string GenerateNameWithDataSetsSchemaName(DataWarehouseSource dataWarehouseSource, string postfix)
        {
            ArgumentNullException.ThrowIfNull(dataWarehouseSource);
            ArgumentNullException.ThrowIfNull(dataWarehouseSource.All);
            ArgumentException.ThrowIfNullOrWhiteSpace(dataWarehouseSource.All.SchemaName);
            ArgumentException.ThrowIfNullOrWhiteSpace(postfix);

            // With All.SchemaName dwh and postfix cache this returns dwh_cache; the guards above
            // reject a missing or blank part before any name is built.
            return $"""{dataWarehouseSource.All.SchemaName}_{postfix}""";
        }
    }
}
