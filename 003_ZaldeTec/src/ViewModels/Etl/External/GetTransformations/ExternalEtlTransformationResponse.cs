/*
 * Builds the outward-facing JSON shape of a dataset transformation from the internal
 * DataSetTransformationViewModel. The public extension method copies the scalar fields and passes
 * the parameter block to a private helper. The helper copies every parameter and converts each
 * internal enum to its external counterpart with ToEnum. Nullable enums and collections are read
 * with ?., so a missing value stays null rather than being converted.
 */
using ZaldeTec.Database.Models.Enums;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.ViewModels.Etl.External.GetTransformations;

/// <summary>
/// Public JSON form of one transformation step. SortOrder is copied unchanged, so the ordering of
/// steps is decided by the source view model.
/// </summary>
public sealed record ExternalEtlTransformationResponse
{
    /// <summary>
    /// Null when the source TransformationType is null.
    /// </summary>
    [JsonPropertyName("transform_type")]
    public ExternalDataSetTransformationType? TransformationType { get; init; }

    [JsonPropertyName("sort_order")]
    public int SortOrder { get; init; }

    [JsonPropertyName("has_error")]
    public bool HasError { get; init; }

    /// <summary>
    /// Null when the source transformation has no parameters.
    /// </summary>
    [JsonPropertyName("transformation")]
    public ExternalEtlTransformParametersResponse? TransformationParams { get; init; }
}

/// <summary>
///     External ETL Transformations response mapper
/// </summary>
internal static class ExternalEtlTransformationResponseMapper
{
    /// <summary>
    ///     External ETL Transformations response converter
    /// </summary>
    /// <param name="transformation">Transformations</param>
    internal static ExternalEtlTransformationResponse ToExternalEtlTransformationResponse(
        this DataSetTransformationViewModel transformation)
    {
        // TransformationType and TransformationParams are both null-conditional, so a view model
        // with neither still maps to a response holding only SortOrder and HasError.
        return new ExternalEtlTransformationResponse
        {
            TransformationType = transformation.TransformationType?.ToEnum<ExternalDataSetTransformationType>(),
            SortOrder = transformation.SortOrder,
            HasError = transformation.HasError,
            TransformationParams = transformation.TransformationParams?.ToExternalEtlTransformParametersResponse()
        };
    }

    /// <summary>
    /// Takes a nullable receiver and returns null for it, so a caller does not need a separate null
    /// check.
    /// </summary>
    private static ExternalEtlTransformParametersResponse? ToExternalEtlTransformParametersResponse(
        this TransformParameters? parameters)
    {
        if (parameters is not null)
        {
            // Filters is a list of groups, and each group is a list of filter conditions. Both
            // levels are rebuilt with the same order and nesting, so [[f1, f2], [f3]] becomes two
            // lists holding two and one ExternalEtlTransformFilterResponse. FilterType and each
            // new column's AggregateFunction are converted with no null check, while the other
            // enum fields use ?.
            return new ExternalEtlTransformParametersResponse
            {
                ColumnNames = parameters.ColumnNames,
                ColumnAliases = parameters.ColumnAliases,
                ColumnName = parameters.ColumnName,
                NewName = parameters.NewName,
                OldName = parameters.OldName,
                NewType = parameters.NewType?.ToEnum<ExternalDataSetFieldDataType>(),
                Culture = parameters.Culture,
                Pattern = parameters.Pattern,
                SortType = parameters.SortType?.ToEnum<ExternalConfigSortType>(),
                Filters = parameters.Filters?.Select(group => group.Select(filter => new ExternalEtlTransformFilterResponse
                {
                    ColumnAlias = filter.ColumnAlias,
                    ColumnName = filter.ColumnName,
                    FilterType = filter.FilterType.ToEnum<ExternalFilterType>(),
                    Values = filter.Values,
                    Join = filter.Join?.ToEnum<ExternalJoinType>(),
                    ColumnType = filter.ColumnType
                })
                .ToList()).ToList(),
                TransformationMode = parameters.TransformationMode?.ToEnum<ExternalTransformationMode>(),
                TransformationDirection = parameters.TransformationDirection?.ToEnum<ExternalTransformationDirection>(),
                OldValue = parameters.OldValue,
                NewValue = parameters.NewValue,
                Count = parameters.Count,
                StartIndex = parameters.StartIndex,
                EndIndex = parameters.EndIndex,
                Delimiter = parameters.Delimiter,
                Formula = parameters.Formula,
                OrderBy = parameters.OrderBy,
                NewColumns = parameters.NewColumns?.Select(column => new ExternalEtlTransformNewColumnResponse
                {
                    NewName = column.NewName,
                    ColumnName = column.ColumnName,
                    AggregateFunction = column.AggregateFunction.ToEnum<ExternalFunctionType>()
                })
                .ToList(),
                ColumnAlias = parameters.ColumnAlias,
                TargetDataSetId = parameters.TargetDataSetId,
                TargetDataSetName = parameters.TargetDataSetName,
                TargetDataColumnSetId = parameters.TargetDataColumnSetId,
                TargetDataColumnName = parameters.TargetDataColumnName,
                TargetDataColumnAlias = parameters.TargetDataColumnAlias,
                JoinType = parameters.JoinType?.ToEnum<ExternalDataSetJoinType>(),
                UnionType = parameters.UnionType?.ToEnum<ExternalUnionType>(),
                UnionMode = parameters.UnionMode?.ToEnum<ExternalUnionMode>()
            };
        }

        // Missing parameters yield null rather than an empty parameters object.
        return null;
    }
}
