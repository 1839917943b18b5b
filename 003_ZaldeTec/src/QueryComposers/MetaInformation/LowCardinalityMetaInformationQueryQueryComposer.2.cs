/*
 * Builds a profiling query for low-cardinality fields. It wraps the base query as a CTE and, for
 * each field alias, selects the number of distinct values and the greatest value length, measured
 * after converting to string when the expression builder supports that. It returns null when no
 * aliases are given, so the caller can skip running it.
 */
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Infrastructure.Helpers;

namespace ZaldeTec.QueryComposers.MetaInformation
{
    public class LowCardinalityMetaInformationQueryQueryComposer : IMetaInformationQueryComposer
    {
        #region Constants

        /// <summary>
        /// Name of the CTE that holds the base query. The FROM part refers to it by the same quoted
        /// identifier.
        /// </summary>
        private const string TRANSFORMATION_QUERY_ALIAS = "TransformationResultQuery_LowCar_Meta_Info";

        #endregion

        #region Props

        private IDatabaseSource DatabaseHandler { get; }
        private ReadOnlyQuery BaseQuery { get; }
        private IReadOnlyCollection<string> FieldsAlias { get; }

        #endregion

        #region Constructor 

        public LowCardinalityMetaInformationQueryQueryComposer(IDatabaseSource databaseHandler,
            ReadOnlyQuery baseQuery,
            IReadOnlyCollection<string> fieldsAlias)
        {
            ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
            ArgumentNullException.ThrowIfNull(baseQuery, nameof(baseQuery));
            ArgumentNullException.ThrowIfNull(fieldsAlias, nameof(fieldsAlias));

            this.DatabaseHandler = databaseHandler;
            this.BaseQuery = baseQuery;
            this.FieldsAlias = fieldsAlias;
        }

        #endregion

        #region Methods Meta info queries

        public QueryBuilder? ConstructMetaInformationQueryOrDefault()
        {
            // With no aliases there are no select elements, so no query is built and null is
            // returned.
            if (FieldsAlias.Count == 0)
                return null;

            QueryBuilder metaInfoQueryBuilder = new(DatabaseHandler);

            metaInfoQueryBuilder.AddCte(DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS), BaseQuery);

            SqlExpressionBuilder expressionBuilder = SqlExpressionBuilderFactory.GetSqlExpressionBuilder(DatabaseHandler);

            foreach (string alias in FieldsAlias)
            {
                Expr expression = expressionBuilder.Field(alias);

                // Only builders that implement IConvertableToString convert the field, so COUNT
                // DISTINCT and length are computed over its string form.
                if (expressionBuilder is IConvertableToString convertableExpressionBuilder)
                {
                    expression = convertableExpressionBuilder.ConvertToString(expression);
                }

                // Each alias adds two result columns. Example: alias "city" yields
                // "unique_values_count_meta_infos_city" and "max_lenght_value_meta_infos_city".
                // COALESCE makes the length 0 when MAX finds no non-null values.
                metaInfoQueryBuilder.AddSelectElement($"COUNT(DISTINCT {expression})", "unique_values_count_meta_infos_" + alias);
                metaInfoQueryBuilder.AddSelectElement($"COALESCE(MAX({expressionBuilder.Length(expression)}), 0)", "max_lenght_value_meta_infos_" + alias);
            }

            metaInfoQueryBuilder.FromPart = $"FROM {DatabaseHandler.QuoteIdentifier(TRANSFORMATION_QUERY_ALIAS)}";

            return metaInfoQueryBuilder;
        }

        #endregion
    }
}
