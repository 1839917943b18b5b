/*
 * Helpers for reading, extending and exposing ETL and data set parameters. The GetValue overloads
 * find a parameter by exact, case-sensitive name. AddDwhParameters adds the warehouse schema name
 * for folder sources. PrepareParametersForResponse turns stored parameters into a name-to-value
 * map for a response, blanking encrypted values and adding derived flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Infrastructure.Helpers.Files;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class DataSetParametersExtensions
    {
        /// <summary>
        /// Throws InvalidOperationException when no parameter has the name; when several match, the
        /// first wins. Enum types are parsed case-insensitively from a name or a numeric string.
        /// Other types go through Convert.ChangeType with the current culture, so a value such as
        /// "1,5" converts differently depending on that culture.
        /// </summary>
        public static T GetValue<T>(this IEnumerable<EtlTableParameter> parameters, string name)
        {
            var item = parameters.First(x => x.Name == name);
            if (typeof(T).IsEnum)
            {
                return (T)Enum.Parse(typeof(T), item.Value, true);
            }

            return (T)Convert.ChangeType(item.Value, typeof(T));
        }

        public static string GetValue(this IEnumerable<EtlTableParameter> parameters, string name)
        {
            return parameters.First(x => string.Equals(x.Name, name, StringComparison.Ordinal)).Value;
        }

        /// <summary>
        /// Only Folder sources get the schema parameter. Each call appends it without checking
        /// for an existing entry.
        /// </summary>
        public static DataSet AddDwhParameters(this DataSet dataset, DatabaseSettings databaseSettings)
        {
            // Each input is checked up front, so a null fails here with ArgumentNullException
            // rather than later inside the method.
            ArgumentNullException.ThrowIfNull(dataset);
            ArgumentNullException.ThrowIfNull(dataset.Parameters);
            ArgumentNullException.ThrowIfNull(dataset.DataSource);
            ArgumentNullException.ThrowIfNull(databaseSettings);

            if (dataset.DataSource.Category == DataSourceCategory.Folder)
            {
                dataset.Parameters.Add(new DataSetParameter { Name = "FolderDatasetTempTableSchema", Value = databaseSettings.DataWarehouse.Sources.All.SchemaName });
            }
            return dataset;
        }

        public static Dictionary<string, string> PrepareParametersForResponse(this IEnumerable<EtlTableParameter> parameters, IDataHandlersService dataHandlersService, DataSourceType tableSourceType)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            ArgumentNullException.ThrowIfNull(dataHandlersService);

            var dataSourceDataHandlerParameters = dataHandlersService.GetDataHandler(tableSourceType).GetDataSetParameters();
            var parametersResult = new Dictionary<string, string>();
            foreach (var parameter in parameters)
            {
                // Parameters that the handler marks as encrypted are returned as an empty string;
                // names the handler does not describe keep their value. With duplicate names, the
                // last one wins.
                var description = dataSourceDataHandlerParameters.Find(p => string.Equals(p.Name, parameter.Name, StringComparison.Ordinal));
                parametersResult[parameter.Name] = (description != null && description.IsEncrypted) ? string.Empty : parameter.Value;
            }

            // File-based sources always report is_mask unless a stored parameter already supplies
            // it.
            if (tableSourceType is DataSourceType.Excel or DataSourceType.CSV or DataSourceType.QVD or DataSourceType.XML or DataSourceType.JSON)
            {
                if (!parametersResult.ContainsKey("is_mask"))
                {
                    parametersResult.Add("is_mask", FileDataSourceHelper.ContainsMask(parameters).ToString());
                }
            }

            // Example: hasLowCardinalityTypes "false" gives isIncrementBlocked "False", while
            // "true" or a missing entry gives "True". A stored isIncrementBlocked value is kept as
            // is.
            if (dataHandlersService.GetDefaultDataWarehouseHandler().Type != DataSourceType.PostgreSQL)
            {
                if (!parametersResult.ContainsKey("isIncrementBlocked"))
                {
                    parametersResult["isIncrementBlocked"] = parametersResult.TryGetValue("hasLowCardinalityTypes", out var value)
                            && string.Equals(value, bool.FalseString, StringComparison.OrdinalIgnoreCase) ? bool.FalseString : bool.TrueString;
                }
            }
            // hasLowCardinalityTypes only feeds the flag above and is left out of the response,
            // whatever the warehouse type.
            parametersResult.Remove("hasLowCardinalityTypes");
            return parametersResult;
        }
    }
}
