using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.DTOs.ModelDTOs;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Infrastructure.Mappers;

public static class BasicDataSetMapper
{
    /// <summary>
    /// Converts the <see cref="DataSet"/> instance to the <see cref="DataSetForReplace"/> instance.
    /// </summary>
    /// <param name="source">The <see cref="DataSet"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static DataSetForReplace MapToDataSetForReplace(this DataSet source, ICollection<int> possibleDataSetIds)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        // Fields is checked separately because the whole list is mapped eagerly below. A null
        // element still throws from MapToDataSetField.
        ArgumentNullException.ThrowIfNull(source.Fields, $"{nameof(source)}.{nameof(source.Fields)}");

        // The last argument tells whether this data set's id is in possibleDataSetIds, which must
        // not be null. The cost of Contains depends on the collection passed: constant for a
        // HashSet, linear for a List.
        return new DataSetForReplace(
            source.Id,
            source.Name,
            source.IsDirect,
            source.DataSourceId,
            source.Fields.Select(MapToDataSetField).ToArray(),
            possibleDataSetIds.Contains(source.Id)
        );
    }

    /// <summary>
    /// Converts the <see cref="DataSetField"/> instance to the <see cref="DataSetFieldDto"/> instance.
    /// </summary>
    /// <param name="source">The <see cref="DataSetField"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static DataSetFieldDto MapToDataSetField(this DataSetField source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new DataSetFieldDto(source.Id, source.DataType, source.ColumnName, source.ColumnAlias, source.FieldType);
    }

    /// <summary>
    /// Converts the <see cref="DataSetForReplace"/> instance to the <see cref="ReplaceDataSetResponse"/> instance.
    /// </summary>
    /// <param name="source">The <see cref="DataSetForReplace"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static ReplaceDataSetResponse MapToReplaceDataSetResponse(this DataSetForReplace source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(source.Fields, $"{nameof(source)}.{nameof(source.Fields)}");

        // Each field is mapped at once and copied into an array, so later changes to source.Fields
        // do not reach the response.
        var fields = new List<DataSetFieldViewModel>();

        fields.AddRange(source.Fields.Select(MapToDataSetFieldViewModel));

        return new ReplaceDataSetResponse
        {
            Id = source.Id,
            Name = source.Name,
            IsDirect = source.IsDirect,
            DataSourceId = source.DataSourceId,
            Fields = fields.ToArray(),
            IsSelectPossible = source.IsSelectPossible,
        };
    }

    /// <summary>
    /// Converts the <see cref="DataSetFieldDto"/> instance to the <see cref="DataSetFieldViewModel"/> instance.
    /// </summary>
    /// <param name="source">The <see cref="DataSetFieldDto"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static DataSetFieldViewModel MapToDataSetFieldViewModel(this DataSetFieldDto source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new DataSetFieldViewModel
        {
            Id = source.Id,
            ColumnName = source.ColumnName,
            ColumnAlias = source.ColumnAlias,
            DataType = source.DataType,
            FieldType = source.FieldType
        };
    }
}
