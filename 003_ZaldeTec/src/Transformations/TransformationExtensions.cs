/*
 * Extension methods that look up fields from a transformation's parameters: one returns the single
 * field that matches a column alias or name, the other returns every field whose alias or name is
 * listed.
 */
using ZaldeTec.ViewModels.DataSet;
namespace ZaldeTec.Transformations;

public static class TransformationExtensions
{
    public static DataSetFieldViewModel? GetFieldByTransformationColumn(
        this List<DataSetFieldViewModel> fields, DataSetTransformationViewModel? transformation)
    {
        ArgumentNullException.ThrowIfNull(fields, nameof(fields));
        ArgumentNullException.ThrowIfNull(transformation, nameof(transformation));

        var parameters = transformation.TransformationParams ?? throw
            new InvalidOperationException("Transformation parameters cannot be null.");

        // A non-empty ColumnAlias wins; otherwise ColumnName is used, and the method throws when
        // both are empty.
        var column = !string.IsNullOrEmpty(parameters.ColumnAlias)
            ? parameters.ColumnAlias
            : parameters.ColumnName;

        if (string.IsNullOrEmpty(column))
            throw new InvalidOperationException(
                $"Either {nameof(parameters.ColumnAlias)} or {nameof(parameters.ColumnName)} should be provided.");

        // Matches on either alias or name, trims both sides and is case-sensitive; SingleOrDefault
        // returns null when nothing matches and throws when two fields match, such as one aliased
        // "Total" and another named " Total".
        return fields.SingleOrDefault(f =>
            string.Equals(f.ColumnAlias?.Trim(), column.Trim(), StringComparison.Ordinal) ||
            string.Equals(f.ColumnName?.Trim(), column.Trim(), StringComparison.Ordinal));
    }

    public static List<DataSetFieldViewModel> GetFieldsByTransformationColumns(
        this List<DataSetFieldViewModel> fields, DataSetTransformationViewModel? transformation)
    {
        ArgumentNullException.ThrowIfNull(fields, nameof(fields));
        ArgumentNullException.ThrowIfNull(transformation, nameof(transformation));

        var parameters = transformation.TransformationParams ?? throw
            new InvalidOperationException("Transformation parameters cannot be null.");

        // Aliases take precedence over names, and Contains compares exactly, without trimming;
        // when neither array has items the result is an empty list, not all fields.
        if (parameters.ColumnAliases?.Length > 0)
        {
            return fields.Where(x => parameters.ColumnAliases.Contains(x.ColumnAlias))
                .ToList();
        }

        if (parameters.ColumnNames?.Length > 0)
        {
            return fields.Where(x => parameters.ColumnNames.Contains(x.ColumnName))
                .ToList();
        }

        return [];
    }
}
