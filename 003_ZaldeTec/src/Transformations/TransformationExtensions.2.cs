/*
 * Extension methods that find the fields a transformation refers to, either one field or a list of
 * fields.
 */
namespace ZaldeTec.Transformations;

using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.ViewModels.DataSet;

public static class TransformationExtensions
{
    public static DataSetFieldViewModel? GetFieldByTransformationColumn(
        this List<DataSetFieldViewModel> fields,
        DataSetTransformationViewModel transformation)
    {

        var transform = transformation.TransformationParams;

        // A non-empty alias wins over the column name.
        var column = !String.IsNullOrEmpty(transform.ColumnAlias)
            ? transform.ColumnAlias
            : transform.ColumnName;

        // A field matches on alias or name; no match gives null, and SingleOrDefault throws if two
        // fields match.
        return fields.SingleOrDefault(f
            => f.ColumnAlias.EqualsTrimmed(column!, StringComparison.Ordinal)
            || f.ColumnName.EqualsTrimmed(column!, StringComparison.Ordinal));
    }
    public static List<DataSetFieldViewModel> GetFieldsByTransformationColumns(
        this List<DataSetFieldViewModel> fields,
        DataSetTransformationViewModel transformation)
    {
        // Column names are used only when the alias array is null or empty.
        if (transformation.TransformationParams.ColumnAliases?.Length > 0)
        {
            return fields.Where(x => transformation.TransformationParams.ColumnAliases.Contains(x.ColumnAlias)).ToList();
        }
        return fields.Where(x => transformation.TransformationParams.ColumnNames!.Contains(x.ColumnName)).ToList();
    }
}
