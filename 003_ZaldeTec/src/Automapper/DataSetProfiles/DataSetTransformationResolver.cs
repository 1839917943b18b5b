/*
 * Builds TransformationTyped when an export view is mapped onto a transformation. A null
 * Transformation becomes an empty TransformParameters. When the alias count does not match the
 * column name count, the aliases are replaced by the column names. The result is assigned to the
 * destination and also returned to AutoMapper.
 */
using AutoMapper;
using ZaldeTec.Models;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.Automapper.DataSetProfiles;

public sealed class DataSetTransformationResolver : IValueResolver<DataSetTransformationExportView, DataSetTransformation, TransformParameters>
{
    public TransformParameters Resolve(DataSetTransformationExportView source, DataSetTransformation destination, TransformParameters destMember, ResolutionContext context)
    {
        destination.TransformationTyped = source.Transformation ?? new TransformParameters();
        if (IsNeedUpdateColumnAliases(destination.TransformationTyped))
            destination.TransformationTyped.ColumnAliases = destination.TransformationTyped.ColumnNames;

        return destination.TransformationTyped;
    }

    /// <summary>
    /// Example: 3 column names with 2 aliases or null aliases gives true, so the aliases are reset.
    /// Null column names give false, so the aliases stay as they are.
    /// </summary>
    private static bool IsNeedUpdateColumnAliases(TransformParameters transform)
    {
        if (transform.ColumnNames == null)
            return false;

        var namesLen = transform.ColumnNames.Length;
        var aliasesLen = transform.ColumnAliases == null ? 0 : transform.ColumnAliases.Length;

        return namesLen != aliasesLen;
    }
}
