/*
 * Maps query field descriptions to data set field view models one to one, keeping their order and
 * copying field type, column name, alias, data type and nullability. An empty list gives an empty
 * list.
 */
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Extensions;

public static class FieldsExtensions
{
    public static List<DataSetFieldViewModel> ToDatasetFields(this List<SerializationTypes.QueryFieldData> queryFields)
    {
        ArgumentNullException.ThrowIfNull(queryFields);

        return queryFields.Select(
                       s => new DataSetFieldViewModel
                       {
                           FieldType = s.FieldType,
                           ColumnName = s.ColumnName,
                           ColumnAlias = s.ColumnAlias,
                           DataType = s.DataType,
                           Nullable = s.Nullable
                       })
                   .ToList();
    }
}
