using ZaldeTec.Core.Configuration;
using ZaldeTec.DTOs.DatasourceDTOs;
using ZaldeTec.ETL.SchemaBrowser.DTOs;
using System.Text.RegularExpressions;

namespace ZaldeTec.Infrastructure.Helpers;

/// <summary>
/// Class for managing dataWarehouse schemas and tables
/// </summary>
public static class DwhSchemaHelper
{
    /// <summary>
    /// Parses DWH schema name into <c>(dataSourceAlias, dataSourceId)</c> pair.
    /// This pair can be used to search for <see cref="ZaldeTec.Database.Entities.DataSource.DataSource"/> in database.
    /// If database is used anyway, inlined usage of <see cref="GetDataSourceAliasAndDataSourceIdFromSchemaName(string)"/> method is preferred. 
    /// </summary>
    /// <param name="schemaName">schema name from DWH</param>
    /// <returns>
    /// Parsed <c>(dataSourceAlias, dataSourceId)</c> if correct schema name is passed,
    /// null otherwise
    /// </returns>
    public static (string dataSourceAlias, int dataSourceId)? ParseSchemaNameOrDefault(string schemaName)
    {
        // The greedy (.+) makes the last "_datasource_" the split point, so
        // "a_datasource_b_datasource_7" gives alias "a_datasource_b" and id 7. Matching is
        // case-sensitive, so "_DataSource_" never matches.
        var nameRegexPattern = @"^(.+)_datasource_(\d+)$";

        // A null schemaName makes Regex.Match throw ArgumentNullException instead of returning
        // null.
        Match match = Regex.Match(schemaName, nameRegexPattern);
        if (!match.Success)
            return null;

        // The alias is lowercased and leading zeros are dropped from the id, so
        // "Sales_datasource_007" gives ("sales", 7).
        return (match.Groups[1].Value.ToLower(), int.Parse(match.Groups[2].Value));
    }

    /// <summary>
    /// Parses DWH data set materialized view name into its <c>dataSetId</c> if correct name was passed,
    /// null otherwise
    /// </summary>
    /// <param name="tableName">data set materialized view name</param>
    public static int? ParseDataSetIdFromTableNameOrNull(string tableName)
    {
        // Both ends are anchored, so "dataset_12_new" and "x_dataset_12" give null.
        var nameRegexPattern = @"^dataset_(\d+)$";

        Match match = Regex.Match(tableName, nameRegexPattern);
        if (!match.Success)
            return null;

        return int.Parse(match.Groups[1].Value);
    }

    /// <summary>
    /// Check if it is temporary tehnical table name
    /// <br/>Return <c>true</c> if it is temporary tehnical table name, otherwise <c>false</c>
    /// </summary>
    /// <param name="tableName">-</param>
    public static bool CheckIsTempTechTable(string tableName)
    {
        // A bare load table, for example "datasource_5".
        if (Regex.IsMatch(tableName, @"^datasource_\d+$"))
            return true;

        // A preview copy, for example "preview_datasource_5".
        if (Regex.IsMatch(tableName, @"^preview_datasource_\d+$"))
            return true;

        // A rebuild target that is not yet swapped in, for example "dataset_12_new". Plain
        // "dataset_12" is not temporary.
        if (Regex.IsMatch(tableName, @"^dataset_\d+_new$"))
            return true;

        return false;
    }

    /// <summary>
    /// Sort schemaTree DataSources, Schemas and Tables by Aliases
    /// </summary>
    /// <param name="schemaTree">-</param>
    public static List<DataSourceSchemaTreeDto> SortSchemaTreeByAliases(List<DataSourceSchemaTreeDto> schemaTree)
    {
        if (schemaTree == null)
        {
            return null;
        }

        // Builds new nodes, tables and fields so the caller's nested lists keep their order.
        // Tables sort by Alias, falling back to Name, with the default comparer, not the ordinal
        // one used by OrderByAliasThenName. Fields keep their original order, and null Tables or
        // Fields stay null.
        List<DataSourceSchemaTreeDto> sortedSchemaTree = schemaTree
            .Select(node => new DataSourceSchemaTreeDto()
            {
                Alias = node.Alias,
                Name = node.Name,
                Tables = node.Tables
                    ?.OrderBy(nt => nt.Alias ?? nt.Name)
                    .Select(nt => new DataSourceTableDto()
                    {
                        Alias = nt.Alias,
                        Name = nt.Name,
                        Fields = nt.Fields?.Select(ntf => new DataSourceFieldDto()
                        {
                            Name = ntf.Name,
                            Type = ntf.Type,
                            Keys = ntf.Keys?.ToList()
                        }).ToList()
                    }).ToList()
            }).OrderBy(sc => sc.Alias ?? sc.Name)
        .ToList();

        return sortedSchemaTree;
    }

    /// <summary>
    /// Sort schemas by Aliases
    /// </summary>
    /// <param name="schemas">-</param>
    public static List<DataSourceSchemaDto> SortSchemasByAliases(List<DataSourceSchemaDto> schemas)
    {
        if (schemas == null)
        {
            return null;
        }

        List<DataSourceSchemaDto> sortedSchemas = schemas.Select(sc => new DataSourceSchemaDto()
        {
            Alias = sc.Alias,
            Name = sc.Name
        }).OrderByAliasThenName().ToList();

        return sortedSchemas;
    }

    /// <summary>
    /// Sort tables by Aliases
    /// </summary>
    /// <param name="tables">-</param>
    public static List<DataSourceTableDto> SortDwhTablesByAliases(List<DataSourceTableDto> tables)
    {
        if (tables == null)
        {
            return null;
        }

        List<DataSourceTableDto> sortedTables = tables.Select(t => new DataSourceTableDto
        {
            Alias = t.Alias,
            Name = t.Name,
            Fields = t.Fields?.ToList()
        }).OrderByAliasThenName().ToList();

        return sortedTables;
    }

    /// <summary>
    /// false sorts before true, so items with an Alias come first and items without one come last.
    /// Ties are broken by Name. Ordinal comparison puts "Zeta" before "alpha".
    /// </summary>
    private static IOrderedEnumerable<T> OrderByAliasThenName<T>(this IEnumerable<T> source)
        where T : IHasAliasAndName
    {
        return source
            .OrderBy(x => x.Alias == null)
            .ThenBy(x => x.Alias, StringComparer.Ordinal)
            .ThenBy(x => x.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Check if <paramref name="schemaName"/> is a name of DWH schema
    /// for storing shadow tables
    /// </summary>
    /// <param name="schemaName">-</param>
    public static bool CheckSchemaNameForStoringShadowTables(string schemaName)
    {
        // Null, empty or whitespace names throw rather than return false.
        ArgumentException.ThrowIfNullOrWhiteSpace(schemaName);

        // Ordinal, case-sensitive suffix check, so any prefix before the marker is accepted.
        return schemaName.EndsWith("ZaldeTecShadowTables", StringComparison.Ordinal);
    }

    /// <summary>
    /// Check if <paramref name="schemaName"/> is a name of DWH schema
    /// for storing section access tables
    /// </summary>
    /// <param name="schemaName">-</param>
    public static bool CheckSchemaNameForSectionAccessTables(string schemaName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(schemaName);

        return schemaName.EndsWith("ZaldeTecSectionAccessTables", StringComparison.Ordinal);
    }

    /// <summary>
    /// Joins the configured schema name and the postfix with an underscore, for example "dwh" and
    /// "temp" give "dwh_temp". Every part must be non-blank or this throws.
    /// </summary>
    public static string GenerateNameWithDataSetsSchemaName(DataWarehouseSource dataWarehouseSource, string postfix)
    {
        ArgumentNullException.ThrowIfNull(dataWarehouseSource, nameof(dataWarehouseSource));
        ArgumentNullException.ThrowIfNull(dataWarehouseSource.All);
        ArgumentException.ThrowIfNullOrWhiteSpace(dataWarehouseSource.All.SchemaName);
        ArgumentException.ThrowIfNullOrWhiteSpace(postfix, nameof(postfix));

        return $"{dataWarehouseSource.All.SchemaName}_{postfix}";
    }
}
