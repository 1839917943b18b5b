/*
 * Builds a one-row query result directly from the configured formula expressions, without querying
 * any data. Each expression across all data configs adds one cell to row 0 and one field
 * descriptor named by the expression's title. The cell joins the expression's number and string
 * fragments, each with its surrounding single quotes trimmed. A field is typed String if any
 * fragment is a string kind, otherwise Numeric.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas.ExpressionProperties;
using System.Text;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.Infrastructure.Helpers
{
    public class ServiceDataBuilder : QueryBuilder
    {
        public ServiceDataBuilder(Dictionary<string, DataConfig> dataConfigs, DataConfigAdditional dataConfigAdditional)
        {
            DataConfigs = dataConfigs;
            DataConfigAdditional = dataConfigAdditional;
            // The configs must be assigned first because CreateQueryResult reads them.
            QueryResult = CreateQueryResult();
        }

        public Dictionary<string, DataConfig> DataConfigs { get; set; }
        public DataConfigAdditional DataConfigAdditional { get; set; }
        public QueryResult QueryResult { get; set; }

        private QueryResult CreateQueryResult()
        {
            var queryData = new QueryData
            {
                FieldData = new List<QueryFieldData>(),
                QueryResult = new Dictionary<int, string[]>()
            };

            // Row 0 must exist before the loop appends to it.
            queryData.QueryResult.Add(0, []);

            foreach (var expression in DataConfigs.Values.SelectMany(x => x.Data))
            {
                var sb = new StringBuilder();
                bool isString = false;
                // Fragments of other property kinds are skipped; for example, number '12' followed
                // by string 'kg' gives the cell 12kg and a String field.
                foreach (var expr in expression.Properties.FormulaExpressionPropertiesList)
                {
                    if (expr is NumberExpressionProperties numberExpressionProperties)
                    {
                        sb.Append(numberExpressionProperties.Expression.Trim('\''));
                    }
                    else if (expr is StringExpressionProperties stringExpressionProperties)
                    {
                        isString = true;
                        sb.Append(stringExpressionProperties.Expression.Trim('\''));
                    }
                    else if (expr is StringSpecialCharactersExpressionProperties stringSpecialCharactersExpression)
                    {
                        isString = true;
                        sb.Append(stringSpecialCharactersExpression.Expression.Trim('\''));
                    }
                }
                // Row 0 is replaced by a copy one element longer on each pass, so its cells line
                // up in order with FieldData.
                queryData.QueryResult[0] = queryData.QueryResult[0].Append(sb.ToString()).ToArray();

                queryData.FieldData.Add(new QueryFieldData
                {
                    FieldType = DataSetFieldType.MetricSalesQtyTotal, 
                    ColumnAlias = expression.Properties.Title,
                    ColumnName = expression.Properties.Title,
                    DataType = isString ? DataSetFieldDataType.String : DataSetFieldDataType.Numeric
                });
            }

            return new QueryResult(queryData);
        }
    }
}
