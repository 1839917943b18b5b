/*
 * Builds a single-row profiling query over a data set. The base query is placed in a CTE and a
 * total COUNT(*) is selected once. Each field then adds its distinct count, its non-null count and
 * a density percentage. Most fields also get MIN and MAX, but boolean fields use builder-specific
 * MinBool/MaxBool, and string-array and PostGIS geometry fields get no minimum or maximum. Unlike
 * the low-cardinality composer, it always returns a builder, even for an empty field list, which
 * yields only row_count_info.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models;
using ZaldeTec.Models.ETL;

namespace ZaldeTec.QueryComposers.MetaInformation.implementation
{
    public class DataSetMetaInformationQueryComposer : IMetaInformationQueryComposer
    {
        #region Constants

        /// <summary>
        /// Alias of the CTE wrapping the base query; AddCte and the FROM part both use it.
        /// </summary>
        private const string BASE_QUERY_ALIAS = "BaseQuery_meta_info";

        #endregion

        #region Props

        private IDatabaseSource DatabaseHandler { get; }
        private ReadOnlyQuery BaseQuery { get; }
        private ICollection<EtlTableField> DataSetFields { get; }

        #endregion

        #region Constructor

        public DataSetMetaInformationQueryComposer(IDatabaseSource databaseHandler,
            ReadOnlyQuery baseQuery,
            ICollection<EtlTableField> fields)
        {
            ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
            ArgumentNullException.ThrowIfNull(baseQuery, nameof(baseQuery));
            ArgumentNullException.ThrowIfNull(fields, nameof(fields));

            this.DatabaseHandler = databaseHandler;
            this.BaseQuery = baseQuery;
            this.DataSetFields = fields;
        }

        #endregion

        #region Methods

        public QueryBuilder ConstructMetaInformationQueryOrDefault()
        {
            QueryBuilder innerDataQueryBuilder = new(DatabaseHandler);

            innerDataQueryBuilder.AddCte(DatabaseHandler.QuoteIdentifier(BASE_QUERY_ALIAS), BaseQuery);

            // Total row count, selected once. The density expression for each field also divides
            // by COUNT(*).
            innerDataQueryBuilder.AddSelectElement("COUNT(*)", "row_count_info");

            SqlExpressionBuilder expressionBuilder = SqlExpressionBuilderFactory.GetSqlExpressionBuilder(DatabaseHandler);

            foreach (DataSetField field in DataSetFields)
            {
                // Result column names are the field's ColumnAlias with a fixed prefix, so each
                // field's statistics can be found by alias in the single result row.
                innerDataQueryBuilder.AddSelectElement($"COUNT(DISTINCT {DatabaseHandler.QuoteIdentifier(field.ColumnAlias)})", "unique_values_count_meta_infos_" + field.ColumnAlias);
                innerDataQueryBuilder.AddSelectElement("COUNT(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")", "values_count_meta_infos_" + field.ColumnAlias);
                // Percentage of non-null values. Example: 37 non-null values out of 120 rows gives
                // 3700 / 120, which with integer counts comes to 30.
                innerDataQueryBuilder.AddSelectElement($"COUNT({DatabaseHandler.QuoteIdentifier(field.ColumnAlias)}) * 100 / COUNT(*)", "data_density_meta_infos_" + field.ColumnAlias);

                // Boolean columns get their minimum and maximum from the expression builder's
                // MinBool/MaxBool rather than plain MIN/MAX.
                if (field.DataType == DataSetFieldDataType.Bool)
                {
                    Expr booleanExpression = expressionBuilder.Field(field.ColumnAlias);

                    innerDataQueryBuilder.AddSelectElement(expressionBuilder.MinBool(booleanExpression), "min_value_meta_infos_" + field.ColumnAlias);
                    innerDataQueryBuilder.AddSelectElement(expressionBuilder.MaxBool(booleanExpression), "max_value_meta_infos_" + field.ColumnAlias);
                }
                else if (field.DataType != DataSetFieldDataType.StringArray
                    && field.DataType != DataSetFieldDataType.GeometryPostgis)
                {
                    // Every remaining type except string arrays and PostGIS geometry uses plain
                    // MIN/MAX on the quoted column. Those two types get no min or max columns at
                    // all.
                    innerDataQueryBuilder.AddSelectElement("MIN(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")", "min_value_meta_infos_" + field.ColumnAlias);
                    innerDataQueryBuilder.AddSelectElement("MAX(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")", "max_value_meta_infos_" + field.ColumnAlias);
                }
            }

            innerDataQueryBuilder.FromPart = $"FROM {DatabaseHandler.QuoteIdentifier(BASE_QUERY_ALIAS)}";

            return innerDataQueryBuilder;
        }

        #endregion
    }
}
