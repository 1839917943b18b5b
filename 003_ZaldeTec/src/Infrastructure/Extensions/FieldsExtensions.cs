/*
 * Copies each query field into a data set field view model, keeping field type, column name,
 * alias, data type, nullability and list order; a null list throws.
 */
using ZaldeTec.SerializationTypes;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Extensions;

public static class FieldsExtensions
{
    public static List<DataSetFieldViewModel> ToDatasetFields(this List<QueryFieldData> queryFields)
    {
        ArgumentNullException.ThrowIfNull(queryFields);

        return queryFields.Select(s => new DataSetFieldViewModel()
        {
            FieldType = s.FieldType,
            ColumnName = s.ColumnName,
            ColumnAlias = s.ColumnAlias,
            DataType = s.DataType,
            Nullable = s.Nullable,
        }).ToList();
    }
}
