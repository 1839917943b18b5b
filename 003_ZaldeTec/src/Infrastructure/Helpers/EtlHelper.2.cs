/*
 * Helpers for ETL tables. They find and replace characters not allowed in dataset field names, and
 * they branch on the concrete EtlTable class, DataSet or SectionAccessTable, to pick parameter and
 * load scheduler factories, to get the data source id, and to decide whether the data comes from
 * the warehouse.
 */
using System.Text.RegularExpressions;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Exceptions.Concrete.DataSource;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;
using ZaldeTec.Models.ETL.Factories.Abstract;
using ZaldeTec.Models.ETL.Factories.DataSet;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Models.ETL.Factories.SectionAccess;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers.Collections;

namespace ZaldeTec.Infrastructure.Helpers
{
    public static class EtlHelper
    {
        /// <summary>
        /// Проверяет заголовки на запрещённые символы
        /// </summary>
        public static List<string> CheckProhibitedSymbols(this List<string> headers)
        {
            // Each prohibited symbol is escaped with a backslash inside a character class, so with
            // the symbols . and [ the pattern is [\.\[], which matches any one of them. The regex
            // is rebuilt on every call.
            var prohibitedSymbolsRegex = new Regex(@"[\" + string.Join('\\', Constants.ProhibitedDatasetFieldNamesSymbols) + "]");

            // Returns the offending headers in their input order; an empty list means every header
            // is acceptable.
            return
                (from header in headers.Select(f => f)
                 where prohibitedSymbolsRegex.IsMatch(header)
                 select header).ToList();
        }

        public static bool CheckProhibitedSymbols(this string header)
        {
            var prohibitedSymbolsRegex = new Regex(@"[\" + string.Join('\\', Constants.ProhibitedDatasetFieldNamesSymbols) + "]");

            return prohibitedSymbolsRegex.IsMatch(header);
        }

        /// <summary>
        /// Заменяет запрещённые символы на нижнее подчёркивание
        /// </summary>
        public static string[] ReplaceProhibitedSymbols(this string[] headers)
        {
            // Null headers become an empty string instead of staying null.
            return headers.ReplaceAll(header => header?.Replace(Constants.ProhibitedDatasetFieldNamesSymbols, Constants.PlaceHolderForProhibitedDatasetFieldNames.ToString()) ?? string.Empty);
        }

        /// <summary>
        /// Заменяет запрещённые символы на нижнее подчёркивание
        /// </summary>
        public static string ReplaceProhibitedSymbols(this string header)
        {
            return header.Replace(Constants.ProhibitedDatasetFieldNamesSymbols, Constants.PlaceHolderForProhibitedDatasetFieldNames.ToString());
        }

        public static IEtlTableParameterFactory GetEtlTableParameterFactory(EtlTable etlTable)
        {
            // A new factory is created on each call; any other EtlTable subclass gets
            // NotSupportedException.
            return etlTable switch
            {
                DataSet => new DataSetParameterFactory(),
                SectionAccessTable => new SectionAccessTableParameterFactory(),
                _ => throw new NotSupportedException($"{nameof(IEtlTableParameterFactory)} is not implemented for class {etlTable.GetType()}")
            };
        }

        public static IEtlTableLoadSchedulerFactory GetEtlTableLoadSchedulerFactory(EtlTable etlTable)
        {
            return etlTable switch
            {
                DataSet => new DataSetLoadSchedulerFactory(),
                SectionAccessTable => new SectionAccessTableLoadSchedulerFactory(),
                _ => throw new NotSupportedException($"{nameof(IEtlTableLoadSchedulerFactory)} is not implemented for class {etlTable.GetType()}")
            };
        }

        /// <summary>
        /// For a SectionAccessTable with no data source, throwException chooses between
        /// DataSourceNotFoundException and the value 0; a DataSet always returns its own id.
        /// </summary>
        public static int GetDataSourceId(EtlTable etlTable, bool throwException = true)
        {
            return etlTable switch
            {
                DataSet sourceInfo => sourceInfo.DataSourceId,
                SectionAccessTable sectionAccessTable => !throwException ? sectionAccessTable.DataSourceId ?? 0 : sectionAccessTable.DataSourceId ?? throw new DataSourceNotFoundException(),
                _ => throw new NotSupportedException($"{nameof(GetDataSourceId)} is not implemented for class {etlTable.GetType()}")
            };
        }

        public static bool IsFromDwh(EtlTable etlTable)
        {
            // Section access tables and non-direct datasets always count as warehouse data;
            // otherwise the table's data source category decides, and a missing data source gives
            // false.
            return etlTable is SectionAccessTable or DataSet { IsDirect: false } || etlTable.DataSource?.Category == DataSourceCategory.Dwh;
        }
    }
}
