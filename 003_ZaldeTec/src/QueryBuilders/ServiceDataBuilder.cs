/*
 * Builds a one-row query result locally from data configs whose values are literal constants,
 * without running a query. CanBeCalculatedInService decides whether this applies. A config
 * qualifies only if it has no dimension items and no non-empty extra flat configs or
 * conditional-format fields. Every measure formula must also be either a single constant or a
 * constant between two special-character parts. The constructor then joins each item's constant
 * parts into one cell of row 0 and records a matching field descriptor per item.
 */
using ZaldeTec.Core.QueryLogs.LogItems;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using ZaldeTec.SerializationTypes;
using System.Net.Security;
using ZaldeTec.Database;
using ZaldeTec.Database.Models;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using System.Text;
using System.Data.Common;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Constants;

namespace ZaldeTec.QueryBuilders
{
    public class ServiceDataBuilder : QueryBuilder
    {
        public QueryResult QueryResult { get; }

        public ServiceDataBuilder(IReadOnlyDictionary<string, DataConfig> dataConfigs)
        {
            QueryResult = CreateQueryResult(dataConfigs);
        }

        private static QueryResult CreateQueryResult(IReadOnlyDictionary<string, DataConfig> dataConfigs)
        {
            // Row 0 starts empty and gains one cell per data item, in the same order as FieldData,
            // so cell i describes field i.
            var queryData = new QueryData()
            {
                FieldData = new List<QueryFieldData>(),
                QueryResult = new Dictionary<int, string[]>
                        {
                            {0,[]}
                        }
            };

            foreach (var dataConfigItem in dataConfigs.Values.SelectMany(x => x.Data))
            {
                var sb = new StringBuilder();
                var isStringDataType = false;

                // Only number and string parts add text; other parts, such as special-character
                // wrappers, are skipped. Trimming single quotes turns a string part 'Total' into
                // Total.
                foreach (var expressionProperty in dataConfigItem.Properties.FormulaExpressionPropertiesList)
                {
                    switch (expressionProperty)
                    {
                        case NumberExpressionProperties num:
                            sb.Append(num.Expression.Trim('\''));
                            break;
                        case StringExpressionProperties str:
                            // A single string part makes the whole column String; otherwise it is
                            // Numeric.
                            isStringDataType = true;
                            sb.Append(str.Expression.Trim('\''));
                            break;
                    }
                }

                // Each Append rebuilds the row array, so the row is copied once per data item.
                queryData.QueryResult[0] = queryData.QueryResult[0].Append(sb.ToString()).ToArray();

                queryData.FieldData.Add(
                    new QueryFieldData
                    {
                        FieldType = DataSetFieldType.Function,
                        ColumnAlias = dataConfigItem.Properties.Title,
                        ColumnName = dataConfigItem.Properties.Title,
                        DataType = isStringDataType ? DataSetFieldDataType.String : DataSetFieldDataType.Numeric
                    }
                );
            }

            return new QueryResult(queryData, null, FromCacheState.Raw);
        }

        /// <summary>
        /// Determine if the data config can be calculated on service side.<br/>
        /// This is an optimization and helps with speeding up page rendering, but also it's necessary for pages that require data other then the ones defined in the data config.
        /// </summary>
        public static bool CanBeCalculatedInService(IReadOnlyDictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional)
        {
            // Any dimension item at all rules out service calculation.
            if (dataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.dimensions).SelectMany(x => x.Value.Data).Any())
                return false;

            // Because && binds tighter than ||, either non-empty flat configs or non-empty
            // conditional-format source fields disqualify; a null dataConfigAdditional passes.
            if (dataConfigAdditional?.ExtraHints != null && dataConfigAdditional.ExtraHints.FlatDataConfigs?.Count > 0
                || dataConfigAdditional?.ConditionalFormatSourceFields != null && dataConfigAdditional.ConditionalFormatSourceFields.Count != 0)
                return false;

            // Only measure items are checked, and with no measures All returns true. For example,
            // [number] passes, [special, string, special] passes, and [number, number] fails.
            return dataConfigs.Where(x => x.Value.Type == GraphDataConfigSchemaType.measures).SelectMany(x => x.Value.Data)
                .Select(x => x.Properties)
                .Select(x => x.FormulaExpressionPropertiesList)
                .All(x =>
                    x.Count == 1 && IsConstantExpression(x[0])
                    || x.Count == 3 && x[0] is StringSpecialCharactersExpressionProperties && IsConstantExpression(x[1]) && x[2] is StringSpecialCharactersExpressionProperties);
        }

        private static bool IsConstantExpression(IBaseExpressionProperties properties)
        {
            return properties is StringExpressionProperties || properties is NumberExpressionProperties;
        }
    }
}
