/*
 * Builds one profiling query over a data set: the base query becomes a CTE, and a single SELECT
 * returns the total row count plus, for each field, distinct and non-null counts, a fill
 * percentage, and for suitable types the minimum and maximum. Every output column is named by a
 * fixed prefix followed by the field's column alias, so the caller can map results back to fields.
 * The constructor rejects null arguments with ArgumentNullException.
 */
using Microsoft.EntityFrameworkCore.Storage;
using ZaldeTec.Core.Enums;

using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.QueryBuilders;
using System.Diagnostics.CodeAnalysis;
using static ZaldeTec.DataHandlers.ExpressionBuilder.SqlExpressionBuilder;

namespace ZaldeTec.QueryComposers.MetaInformation.implementation;

[SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "<Ожидание>")]
public class DataSetMetaInformationQueryComposer : IMetaInformationQueryComposer
{
    private const string BASE_QUERY_ALIAS = "BaseQuery_meta_info";

    private IDatabaseSource DatabaseHandler { get; }
    private ReadOnlyQuery BaseQuery { get; }
    private ICollection<EtlTableField> DataSetFields { get; }

    public DataSetMetaInformationQueryComposer(IDatabaseSource databaseHandler,
            ReadOnlyQuery baseQuery,
            ICollection<EtlTableField> fields
        )
    {
        ArgumentNullException.ThrowIfNull(databaseHandler, nameof(databaseHandler));
        ArgumentNullException.ThrowIfNull(baseQuery, nameof(baseQuery));
        ArgumentNullException.ThrowIfNull(fields, nameof(fields));

        DatabaseHandler = databaseHandler;
        BaseQuery = baseQuery;
        DataSetFields = fields;
    }

    public QueryBuilder ConstructMetaInformationQueryOrDefault()
    {
        QueryBuilder queryBuilder = new(DatabaseHandler);

        queryBuilder.AddCte(DatabaseHandler.QuoteIdentifier(BASE_QUERY_ALIAS),
                            BaseQuery);

        // Selected once, before the per-field columns. The density expressions below also divide
        // by this same COUNT(*).
        queryBuilder.AddSelectElement(
           "COUNT(*)", "row_count_info");

        var expressionBuilder = SqlExpressionBuilderFactory.GetSqlExpressionBuilder(DatabaseHandler);

        foreach (var field in DataSetFields)
        {
            queryBuilder.AddSelectElement(
                $"COUNT(DISTINCT {DatabaseHandler.QuoteIdentifier(field.ColumnAlias)})",
                "unique_values_count_meta_infos_" + field.ColumnAlias
            );

            // COUNT over a column skips NULLs, so this is the number of filled values rather than
            // the number of rows.
            queryBuilder.AddSelectElement(
                "COUNT(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")",
                "values_count_meta_infos_" + field.ColumnAlias
            );

            // Fill percentage of the column, e.g. 30 non-null values in 40 rows gives 30 * 100 /
            // 40 = 75.
            queryBuilder.AddSelectElement(
                $"COUNT({DatabaseHandler.QuoteIdentifier(field.ColumnAlias)}) * 100 / COUNT(*)",
                "data_density_meta_infos_" + field.ColumnAlias
            );

            // Boolean minimum and maximum come from the dialect builder's MinBool/MaxBool instead
            // of plain MIN/MAX.
            if (field.DataType == DataSetFieldDataType.Boolean)
            {
                // для некоторый СУБД агрегация над boolean-типом не возможна и
                // приходится приводить тип
                var fixedField = expressionBuilder.Field(field.ColumnAlias);
                queryBuilder.AddSelectElement(expressionBuilder.MinBool(fixedField),
                                              "min_value_meta_infos_" + field.ColumnAlias
                    );

                queryBuilder.AddSelectElement(expressionBuilder.MaxBool(fixedField),
                                              "max_value_meta_infos_" + field.ColumnAlias
                    );
            }

            // Plain MIN/MAX is emitted for every type except Boolean, String and Date. String and
            // Date fields therefore get no min or max columns at all.
            if (field.DataType != DataSetFieldDataType.Boolean
                && field.DataType != DataSetFieldDataType.String
                && field.DataType != DataSetFieldDataType.Date
                )
            {
                queryBuilder.AddSelectElement(
                    "MIN(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")",
                    "min_value_meta_infos_" + field.ColumnAlias
                );

                queryBuilder.AddSelectElement(
                    "MAX(" + DatabaseHandler.QuoteIdentifier(field.ColumnAlias) + ")",
                    "max_value_meta_infos_" + field.ColumnAlias
                    );
            }
        }

        // The FROM clause points at the CTE declared at the start, so the alias here must match
        // BASE_QUERY_ALIAS.
        queryBuilder.FromPart = "FROM " + DatabaseHandler.QuoteIdentifier(BASE_QUERY_ALIAS);

        return queryBuilder;
    }
}
