/*
 * Extension and static helpers for ETL tables: finding and replacing prohibited symbols in dataset
 * field names, and dispatching on the runtime type of an EtlTable (DataSet or SectionAccessTable).
 * That dispatch picks the matching parameter and load-scheduler factories, reads the data source
 * id and decides whether the data comes from the DWH. The three switch-based methods share one
 * rule: any other EtlTable subtype ends in NotSupportedException.
 */
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Infrastructure.Factories.Abstract;
using ZaldeTec.Infrastructure.Factories.DataSet;
using ZaldeTec.Infrastructure.Factories.SectionAccess;
using System.Text.RegularExpressions;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;

namespace ZaldeTec.Infrastructure.Helpers;

public static class EtlHelper
{
    /// <summary>
    /// Check prohibited symbols. Return not included elements
    /// </summary>
    /// <param name="headers">-</param>
    public static List<string> CheckProhibitedSymbols(this List<string> headers)
    {
        // Builds a regex character class with a backslash before each prohibited symbol, so a
        // symbol such as '.' or ']' is matched literally; for example symbols '.' and ',' give
        // [\.\,]. Returns the headers that contain at least one such symbol, keeping their order
        // and duplicates.
        var prohibitedSymbolsRegex = new Regex(@"[\" + string.Join("\\", Constants.ProhibitedDatasetFieldNamesSymbols) + @"]");
        return headers
            .Select(f => f)
            .Where(h => prohibitedSymbolsRegex.IsMatch(h))
            .ToList();
    }


    /// <summary>
    /// Check prohibited symbols
    /// </summary>
    /// <param name="header">-</param>
    public static bool CheckProhibitedSymbols(this string header)
    {
        var prohibitedSymbolsRegex = new Regex(@"[\" + string.Join("\\", Constants.ProhibitedDatasetFieldNamesSymbols) + @"]");
        return prohibitedSymbolsRegex.IsMatch(header);
    }

    /// <summary>
    /// Replace prohibited symbols of array by placeholders
    /// </summary>
    /// <param name="headers">-</param>
    public static string[] ReplaceProhibitedSymbols(this string[] headers)
    {
        // Null entries become empty strings, so the result never holds null.
        return headers.ReplaceAll(header => header?.Replace(Constants.ProhibitedDatasetFieldNamesSymbols, Constants.PlaceHolderForProhibitedDatasetFieldNames.ToString()) ?? string.Empty);
    }

    /// <summary>
    /// Replace prohibited symbols by placeholders
    /// </summary>
    /// <param name="header">-</param>
    public static string ReplaceProhibitedSymbols(this string header)
    {
        return header.Replace(Constants.ProhibitedDatasetFieldNamesSymbols, Constants.PlaceHolderForProhibitedDatasetFieldNames.ToString());
    }

    public static IEtlTableParameterFactory GetEtlTableParameterFactory(EtlTable etlTable)
    {
        // Chooses the factory by the runtime type of etlTable; the load-scheduler factory and
        // data-source-id methods below use the same two cases.
        switch (etlTable)
        {
            case DataSet:
                return new DataSetParameterFactory();
            case SectionAccessTable:
                return new SectionAccessTableParameterFactory();
        }

        throw new NotSupportedException($"{nameof(IEtlTableParameterFactory)} is not implemented for class {etlTable.GetType()}");
    }

    public static IEtlTableLoadSchedulerFactory GetEtlTableLoadSchedulerFactory(EtlTable etlTable)
    {
        switch (etlTable)
        {
            case DataSet:
                return new DataSetLoadSchedulerFactory();
            case SectionAccessTable:
                return new SectionAccessTableLoadSchedulerFactory();
        }

        throw new NotSupportedException($"{nameof(IEtlTableLoadSchedulerFactory)} is not implemented for class {etlTable.GetType()}");
    }

    public static int GetDataSourceId(EtlTable etlTable, bool throwException = true)
    {
        switch (etlTable)
        {
            case DataSet ds:
                return ds.DataSourceId;
            case SectionAccessTable secAccTab:
                // A section access table may have no data source. With throwException set this
                // raises DataSourceNotFoundException; otherwise it returns 0, the int default.
                int dataSourceId = secAccTab.DataSourceId ?? (throwException ? throw new DataSourceNotFoundException() : default);
                return dataSourceId;
        }
        throw new NotSupportedException($"{nameof(GetDataSourceId)} is not implemented for class {etlTable.GetType()}");
    }

    public static bool IsFromDwh(EtlTable etlTable)
    {
        // Every section access table and every non-direct data set counts as DWH-backed. Any other
        // table, including a direct data set, counts only if its data source has the DWH category,
        // and a null DataSource gives false for that part.
        bool isFromDwh = (etlTable is DataSet { IsDirect: false } or SectionAccessTable) || etlTable.DataSource?.Category == Core.Enums.DataSourceCategory.DWH;

        return isFromDwh;
    }
}
