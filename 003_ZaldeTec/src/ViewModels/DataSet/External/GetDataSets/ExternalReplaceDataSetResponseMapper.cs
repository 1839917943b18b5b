/*
 * Converts an internal ReplaceDataSetResponse into its external counterpart. Scalar properties are
 * copied directly, and the field array is rebuilt element by element. Each field passes through
 * ToExternalDataSetFieldResponse, which copies its identifier and column names and turns its data
 * type and field type into the external enum types with ToEnum.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.DataSet.External.GetDataSet;

namespace ZaldeTec.ViewModels.DataSet.External.GetDataSets;

/// <summary>
/// Определяет, методы отображения объектов модели представления <see cref="ReplaceDataSetResponse"/> в <see cref="ExternalReplaceDataSetResponse"/>.
/// </summary>
internal static class ExternalReplaceDataSetResponseMapper
{
    /// <summary>
    /// Отображает объект модели представления <see cref="ReplaceDataSetResponse"/> в <see cref="ExternalReplaceDataSetResponse"/>.
    /// </summary>
    /// <param name="source">Источник.</param>
    /// <returns>Внешняя модель представления.</returns>
    internal static ExternalReplaceDataSetResponse ToExternalReplaceDataSetResponse(
        this ReplaceDataSetResponse source)
    {
        // Fields keeps the source order and length. Array.ConvertAll throws ArgumentNullException
        // if source.Fields is null.
        return new ExternalReplaceDataSetResponse
        {
            Id = source.Id,
            Name = source.Name,
            IsDirect = source.IsDirect,
            DataSourceId = source.DataSourceId,
            Fields = Array.ConvertAll(source.Fields, ToExternalDataSetFieldResponse),
            IsSelectPossible = source.IsSelectPossible
        };
    }

    /// <summary>
    /// Per-element converter passed to Array.ConvertAll. It is private, so only the mapping above
    /// uses it.
    /// </summary>
    private static ExternalDataSetFieldResponse ToExternalDataSetFieldResponse(DataSetFieldViewModel field)
    {
        return new ExternalDataSetFieldResponse
        {
            Id = field.Id,
            DataType = field.DataType.ToEnum<ExternalDataSetFieldDataType>(),
            ColumnName = field.ColumnName,
            ColumnAlias = field.ColumnAlias,
            FieldType = field.FieldType.ToEnum<ExternalDataSetFieldType>()
        };
    }
} 
