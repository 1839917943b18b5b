/*
 * Fills missing values in the chosen columns for ClickHouse by folding the whole result into
 * arrays and unfolding it again. The innermost select casts every column to a nullable string
 * under a fillTransformation_ name, sorted by the configured column. The next layer swaps missing
 * values for the ValReplacedNull marker. q2 gathers each column with groupArray, runs arrayFill or
 * arrayReverseFill on the filled ones, zips the arrays and unrolls them with arrayJoin. q1 then
 * reads the tuple elements by position, turns the marker back into NULL and restores the original
 * aliases.
 */
using ZaldeTec.Database.Models.Enums;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models;
using ZaldeTec.QueryBuilders;

namespace ZaldeTec.Transformations
{
    public class FillTransformationClickhouse : BaseTransformation
    {
        public FillTransformationClickhouse(BaseTransformationContext context) : base(context)
        {
        }

        public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery,
            CancellationToken cToken = default)
        {
            var outputQuery = inputQuery.ToQueryBuilder();

            var parameters = Context.Transformation.TransformationParams;
            var columnsToFill = parameters.ColumnNames ?? throw new InvalidOperationException("columnsToFill is null");

            // The order of aliases fixes the 1-based tuple positions that q1 reads, so every
            // select list built from it keeps the same field order.
            var aliases = new List<(bool isFilled, string nameInQ, string nameInFilledQ, DataSetFieldDataType oldDataType)>();

            foreach (var field in Context.Fields)
            {
                // Unlike the other fill variants, fill columns are matched here by ColumnName, not
                // by alias.
                var isFilled = columnsToFill.Contains(field.ColumnName);
                var nameInQ = $"\"{field.ColumnAlias}\"";
                var nameInTransformedQ = $"\"fillTransformation_{field.ColumnAlias}\"";

                aliases.Add((isFilled, nameInQ, nameInTransformedQ, field.DataType));
            }

            var transformationMode = parameters.TransformationMode;
            var fillFunction = transformationMode == TransformationMode.lag ? "arrayFill" : "arrayReverseFill";

            var selectInQ1 = string.Join(", ", aliases.Select((x, index) =>
            {
                // index + 1 addresses the tuple element, so the third field reads
                // fillTransformationSubquery.3.
                string folderReference = $"{"\"fillTransformationSubquery\""}.{index + 1}";


                // The field's own type is passed as newDataType and String as oldDataType. When
                // the field is already String, the helper returns the element reference unchanged.
                var subQ = GetCastedColumnNameSelectArgumentWithoutQuotes(
                    folderReference,
                    x.oldDataType,
                    DataSetFieldDataType.String,
                    Context.DatabaseHandler as ClickhouseDataHandler);

                return $"{PsqlKeyword.If}({folderReference} = {ClickhouseKeyword.ValReplacedNull}, {PsqlKeyword.Null}, {subQ}) {PsqlKeyword.As} {x.nameInQ}";
            }));

            var q1 = $"{PsqlKeyword.Select} {selectInQ1} {PsqlKeyword.From}";

            var selectInQ2 = string.Join(", ", aliases.Select(x =>
                x.isFilled
                    ? $"{fillFunction}(x -> x != {ClickhouseKeyword.ValReplacedNull}, {ClickhouseKeyword.GroupArray}({x.nameInQ}))"
                    : $"{ClickhouseKeyword.GroupArray}({x.nameInQ})"));

            // groupArray aggregates all rows into one array per column, so the whole result is
            // filled as a single group.
            var q2 =
                $"{PsqlKeyword.Select} {ClickhouseKeyword.ArrayJoin}({ClickhouseKeyword.ArrayZip}({selectInQ2})) {PsqlKeyword.As} {"\"fillTransformationSubquery\""} {PsqlKeyword.From}";

            var selectInQ3 = string.Join(", ", aliases.Select(x =>
            {
                // NULL and blank values of filled columns are marked as missing so that the fill function replaces them
                if (x.isFilled)
                {
                    var fieldEmptinessCheck = $"{x.nameInFilledQ} {PsqlKeyword.Is} {PsqlKeyword.Null} {PsqlKeyword.Or} empty({PsqlKeyword.Trim}({x.nameInFilledQ}))";
                    return $"{PsqlKeyword.If}({fieldEmptinessCheck}, {ClickhouseKeyword.ValReplacedNull}, {x.nameInFilledQ}) {PsqlKeyword.As} {x.nameInQ}";
                }
                else
                {
                    // groupArray skips NULLs. Without the marker, a non-filled column's array
                    // could be shorter and the zipped positions would shift; q1 turns the marker
                    // back into NULL.
                    return $"ifNull({x.nameInFilledQ}, {ClickhouseKeyword.ValReplacedNull}) {PsqlKeyword.As} {x.nameInQ}";
                }
            }));

            var selectInQ4 = string.Join(", ", aliases.Select(x =>
            {
                return $"{PsqlKeyword.Cast}({x.nameInQ}, {ClickhouseKeyword.StrTypeNullable}) {PsqlKeyword.As} {x.nameInFilledQ}";
            }));

            string orderByColumnAlias =
                Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
                    .First(x => x.ColumnName == parameters.OrderBy)
                    .ColumnAlias);
            var orderType = Context.Transformation.TransformationParams.SortType == Core.Enums.ConfigSortType.Desc
                ? "Desc"
                : "Asc";

            // The ORDER BY sits in the innermost subquery so that rows are gathered in sort order
            // before the fill runs.
            var q4 = $"{PsqlKeyword.Select} {selectInQ3} {PsqlKeyword.From} " +
                     $"({PsqlKeyword.Select} {selectInQ4} {PsqlKeyword.From} ({outputQuery}) {PsqlKeyword.OrderBy} {orderByColumnAlias} {orderType})";

            outputQuery.OuterQuery = $"{q1} ({q2} ({q4}))";

            return Task.FromResult(outputQuery);
        }

        /// <summary>
        /// Builds the select expression that converts a value from oldDataType to newDataType.
        /// Boolean to String yields 'true' or 'false' and keeps NULL. Equal types return the
        /// reference as is. Other pairs go through the handler, with empty strings turned into NULL
        /// first. Throws ArgumentNullException when the caller's as cast yields null.
        /// </summary>
        private string GetCastedColumnNameSelectArgumentWithoutQuotes(string columnName, DataSetFieldDataType newDataType, DataSetFieldDataType oldDataType, ClickhouseDataHandler clickhouseDataHandler, DataSource? dataSource = null)
        {
            ArgumentNullException.ThrowIfNull(clickhouseDataHandler, nameof(clickhouseDataHandler));

            if (oldDataType == DataSetFieldDataType.Boolean && newDataType == DataSetFieldDataType.String)
            {
                // if value is NULL returns NULL instead of false
                return $"IF(isNull({columnName}), toString(null), IF({columnName}=1,'true', 'false')) AS {columnName}";
            }

            string castToNullIfEmptyMask = $"nullif(toString({columnName}), '')";

            if (newDataType == oldDataType)
            {
                return columnName;
            }

            return clickhouseDataHandler.GetCastedColumnNameSelectArgumentBase(castToNullIfEmptyMask, newDataType, oldDataType, dataSource: dataSource);

        }
    }
}
