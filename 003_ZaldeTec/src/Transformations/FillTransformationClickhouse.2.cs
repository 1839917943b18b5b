/*
 * Fills gaps in chosen columns for ClickHouse by collapsing the whole ordered result into arrays,
 * filling the arrays and expanding them back into rows. The innermost SELECT casts every column to
 * Nullable(String) under a prefixed alias and sorts by the configured field. The next SELECT swaps
 * gaps for a marker string. Then groupArray, with arrayFill or arrayReverseFill for chosen
 * columns, builds one array per column. arrayZip with arrayJoin turns the arrays back into rows.
 * The outermost SELECT maps the marker back to NULL and casts each column to its original type.
 */
using ZaldeTec.Database.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.DataHandlers.Implementation;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Transformations;

public class FillTransformationClickhouse(BaseTransformationContext context) : BaseTransformation(context)
{
    public override Task<QueryBuilder> ApplyTransformationAsync(ReadOnlyQuery inputQuery, CancellationToken cToken = default)
    {
        var outputQuery = inputQuery.ToQueryBuilder();

        var parameters = Context.Transformation.TransformationParams;
        var columnNames = parameters.ColumnNames;

        // Each tuple holds whether the column is filled, its quoted alias, its quoted prefixed
        // alias and its original data type. Later selects index this list by position, so its
        // order is the column order everywhere.
        var mapFields = new List<(bool, string, string, Core.Enums.DataSetFieldDataType)>();

        //должны быть уже внешние кавычки!
        foreach (var field in Context.Fields)
            mapFields.Add((columnNames.Contains(field.ColumnName), "\"" + field.ColumnAlias + "\"",
                $"\"{RootExpressions.fillTransformation.ToString()}_{field.ColumnAlias}\"", field.DataType));

        //определяем функцию для заполнения пустот
        var fillFunction = parameters.TransformationMode == TransformationMode.lag ? "arrayFill" : "arrayReverseFill";

        var returnSelect = string.Join(", ", mapFields.Select((x, index) =>
        {
            // After arrayJoin each row is a tuple, and ClickHouse tuple elements are addressed
            // from 1, so the second field in mapFields is .2.
            var oneField = $"\"fillTransformationSubquery\".{index + 1}";
            // Casts the string value back to the field's own type. The original type goes in as
            // the new type and String as the old. For a String field the element is returned
            // unchanged.
            var fieldWithoutQuotes =
                GetCastedColumnNameSelectArgumentWithoutQuotes(oneField, x.Item4, Core.Enums.DataSetFieldDataType.String, null,
                    Context.DatabaseHandler as ClickhouseDataHandler);

            return
                $"{RootExpressions.IF.ToString()}({oneField} = 'REPLACED_NULL_VALUE', {RootExpressions.NULL.ToString()}, {fieldWithoutQuotes}) AS {x.Item2}";
        }));

        var concatSelect = $"{RootExpressions.SELECT.ToString()} {returnSelect} {RootExpressions.FROM.ToString()}";

        // groupArray skips NULLs, so every column, filled or not, carries the marker instead of
        // NULL. This keeps all arrays the same length and aligned row by row before arrayZip.
        var groupedArraySelect = string.Join(", ", mapFields.Select(x =>
            x.Item1
                ? $"{fillFunction}(x -> x != 'REPLACED_NULL_VALUE', {ClickhouseExpressions.groupArray.ToString()}({x.Item2}))"
                : $"{ClickhouseExpressions.groupArray.ToString()}({x.Item2})"));

        var arrayZipSelect =
            $"{RootExpressions.SELECT.ToString()} {ClickhouseExpressions.arrayJoin.ToString()}({ClickhouseExpressions.arrayZip.ToString()}({groupedArraySelect}))" +
            $" {RootExpressions.AS.ToString()} \"fillTransformationSubquery\" {RootExpressions.FROM.ToString()}";

        // A filled column gets the marker when NULL or blank after TRIM. Other columns get it only
        // when NULL. The second Select pairs each expression with mapFields by index to add the IF
        // and the output alias.
        var firstStepSelect = string.Join(", ", mapFields.Select(x =>
            x.Item1
                ? $"{x.Item3} {RootExpressions.IS.ToString()} {RootExpressions.NULL.ToString()} {RootExpressions.OR.ToString()} {ClickhouseExpressions.empty.ToString()}({RootExpressions.TRIM.ToString()}({x.Item3}))"
                : $"{ClickhouseExpressions.ifNull.ToString()}({x.Item3}, 'REPLACED_NULL_VALUE')").Select((x, index) => mapFields[index].Item1
            ? $"{RootExpressions.IF.ToString()}({x}, 'REPLACED_NULL_VALUE', {mapFields[index].Item3}) {RootExpressions.AS.ToString()} {mapFields[index].Item2}"
            : $"{x} {RootExpressions.AS.ToString()} {mapFields[index].Item2}"));

        // All columns become Nullable(String) so the marker string can sit in any of them.
        var secondStepSelect = string.Join(", ",
            mapFields.Select(x =>
                $"{RootExpressions.CAST.ToString()}({x.Item2}, 'Nullable(String)') {RootExpressions.AS.ToString()} {x.Item3}"));

        var sortField = Context.DatabaseHandler.ExpressionBuilder.Field(Context.Fields
            .First(x => x.ColumnName == parameters.OrderBy).ColumnAlias);

        var sortDirection = parameters.SortType == Core.Enums.ConfigSortType.Desc ? "Desc" : "Asc";

        // The ORDER BY inside this subquery sets the element order that groupArray collects, and
        // so the direction of the fill.
        var selectWithOrder =
            $"{RootExpressions.SELECT.ToString()} {firstStepSelect} {RootExpressions.FROM.ToString()} " +
            $"({RootExpressions.SELECT.ToString()} {secondStepSelect} {RootExpressions.FROM.ToString()} ({outputQuery}) " +
            $"{RootExpressions.ORDER_BY.ToString()} {sortField} {sortDirection})";

        outputQuery.OuterQuery = $"{concatSelect} ({arrayZipSelect} ({selectWithOrder}))";

        return Task.FromResult(outputQuery);
    }

    /// <summary>
    /// Builds the cast from one data type to another. A Boolean-to-String request gets an explicit
    /// 'true'/'false' mapping that keeps NULL. Equal types need no cast. Otherwise the value is
    /// stringified, empty text is NULLIF'd to NULL, and the handler's base cast does the rest.
    /// </summary>
    private string GetCastedColumnNameSelectArgumentWithoutQuotes(string columnName, Core.Enums.DataSetFieldDataType newDataType,
        Core.Enums.DataSetFieldDataType oldDataType, Models.DataSource dataSource, ClickhouseDataHandler clickhouseDataHandler)
    {
        if (oldDataType == Core.Enums.DataSetFieldDataType.Boolean && newDataType == Core.Enums.DataSetFieldDataType.String)
        {
            return
                $"IF(isNull({columnName}), toString(null), IF({columnName}=1,'true', 'false')) AS {columnName}";
        }

        var convertWithTrim = "nullif(toString(" + columnName + "), '')";

        return newDataType == oldDataType
            ? columnName
            : clickhouseDataHandler.GetCastedColumnNameSelectArgumentBase(convertWithTrim, newDataType, oldDataType, dataSource);
    }
}
