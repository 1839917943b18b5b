/*
 * Converts the external PUT request for a data set into the internal DataSetViewModel, copying
 * plain values as they are and passing the request's raw codes to ToEnum to get enum values.
 * ToDataSetViewModel builds the top-level model and maps each field and each transformation into
 * its own view model. Each transformation's parameters go through ToTransformParameters, and the
 * access modifiers go through the resource modifier mapper. A nested collection or object that is
 * null in the request stays null in the result rather than becoming empty.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet.External.PutDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PutDataSet;

internal static class ExternalDataSetChangeRequestMapper
{
    /// <summary>
    /// Optional codes such as DataSourceTypeId, TransformationType and the parameter codes are
    /// converted only when present, so a missing code gives a null enum. Type, each field's
    /// DataType and FieldType, and each filter's FilterType are always passed to ToEnum.
    /// </summary>
    internal static DataSetViewModel ToDataSetViewModel(this ExternalDataSetChangeRequest request)
    {
        // The ?. on Fields and Transformations maps an absent list to null, not to an empty array.
        // A present list of three items gives an array of three view models in the same order.
        return new DataSetViewModel
        {
            Id = request.Id,
            Name = request.Name,
            Description = request.Description,
            DateModified = request.DateModified,
            CreateDate = request.CreateDate,
            DataSourceId = request.DataSourceId,
            DataSourceType = request.DataSourceType,
            DataSourceTypeId = request.DataSourceTypeId?.ToEnum<DataSourceType>(),
            Params = request.Params,

            Fields = request.Fields?
            .Select(
                field => new DataSetFieldViewModel
                {
                    Id = field.Id,
                    DataType = field.DataType.ToEnum<DataSetFieldDataType>(),
                    ColumnName = field.ColumnName,
                    ColumnAlias = field.ColumnAlias,
                    FieldType = field.FieldType.ToEnum<DataSetFieldType>(),
                    Nullable = field.Nullable,
                })
            .ToArray(),

            Transformations = request.Transformations?
            .Select(
                transformation => new DataSetTransformationViewModel
                {
                    TransformationType = transformation.TransformationType?.ToEnum<DataSetTransformationType>() ?? null,
                    SortOrder = transformation.SortOrder,
                    HasError = transformation.HasError,
                    TransformationParams = transformation.TransformationParams.ToTransformParameters()
                })
            .ToArray(),

            EtlLoadStatus = request.EtlLoadStatus,
            EtlLoadComment = request.EtlLoadComment,
            EtlLoadedDateTime = request.EtlLoadedDateTime,
            EtlPlanedDateTime = request.EtlPlanedDateTime,
            EtlLoadStatusPrev = request.EtlLoadStatusPrev,
            DataSourceName = request.DataSourceName,
            OwnerId = request.OwnerId,
            OwnerName = request.OwnerName,
            AccessModifiers = request.AccessModifiers.ToResourceModifierViewModel(),
            ApplicationId = request.ApplicationId,
            EtlTransferStart = request.EtlTransferStart,
            ForceTransferStart = request.ForceTransferStart,
            ParentDatasetId = request.ParentDatasetId,
            HasChildren = request.HasChildren,
            IsDirect = request.IsDirect,
            Type = request.Type.ToEnum<EtlTableType>()
        };
    }

    /// <summary>
    /// Maps one transformation's parameter block. A transformation sent without parameters
    /// therefore ends up with null TransformationParams.
    /// </summary>
    private static TransformParameters? ToTransformParameters(this ExternalDataSetChangeTransformParametersRequest? parameters)
    {
        if (parameters is not null)
        {
            // Filters is a list of groups, and each group is a list of filters. Both levels are
            // rebuilt as lists in their original order, so two groups of two filters become two
            // lists of two TransformFilter objects. NewColumns is mapped item by item, and each
            // AggregateFunction is converted to FunctionType. Filters and NewColumns stay null
            // when absent.
            return new TransformParameters
            {
                ColumnNames = parameters.ColumnNames,
                ColumnAliases = parameters.ColumnAliases,
                ColumnName = parameters.ColumnName,
                NewName = parameters.NewName,
                OldName = parameters.OldName,
                NewType = parameters.NewType?.ToEnum<DataSetFieldDataType>(),
                Culture = parameters.Culture,
                Pattern = parameters.Pattern,
                SortType = parameters.SortType?.ToEnum<ConfigSortType>(),
                Filters = parameters.Filters?
                    .Select(group => group.Select(filter => new TransformFilter
                    {
                        ColumnAlias = filter.ColumnAlias,
                        ColumnName = filter.ColumnName,
                        FilterType = filter.FilterType.ToEnum<ZaldeTec.Core.Enums.FilterType>(),
                        Values = filter.Values,
                        Join = filter.Join?.ToEnum<JoinType>() ?? null,
                        ColumnType = filter.ColumnType,
                    }).ToList())
                    .ToList(),
                TransformationMode = parameters.TransformationMode?.ToEnum<TransformationMode>() ?? null,
                TransformationDirection = parameters.TransformationDirection?.ToEnum<TransformationDirection>() ?? null,
                OldValue = parameters.OldValue,
                NewValue = parameters.NewValue,
                Count = parameters.Count,
                StartIndex = parameters.StartIndex,
                EndIndex = parameters.EndIndex,
                Delimiter = parameters.Delimiter,
                Formula = parameters.Formula,
                OrderBy = parameters.OrderBy,
                NewColumns = parameters.NewColumns?
                    .Select(column => new TransformNewColumns
                    {
                        NewName = column.NewName,
                        ColumnName = column.ColumnName,
                        AggregateFunction = column.AggregateFunction.ToEnum<ZaldeTec.Core.Enums.Function.FunctionType>()
                    }).ToList(),
                ColumnAlias = parameters.ColumnAlias,
                TargetDataSetId = parameters.TargetDataSetId,
                TargetDataSetName = parameters.TargetDataSetName,
                TargetDataColumnSetId = parameters.TargetDataColumnSetId,
                TargetDataColumnName = parameters.TargetDataColumnName,
                TargetDataColumnAlias = parameters.TargetDataColumnAlias,
                JoinType = parameters.JoinType?.ToEnum<DataSetJoinType>() ?? null,
                UnionType = parameters.UnionType?.ToEnum<UnionType>() ?? null,
                UnionMode = parameters.UnionMode?.ToEnum<UnionMode>() ?? null,
            };
        }

        // Reached only when parameters is null.
        return null;
    }
}
