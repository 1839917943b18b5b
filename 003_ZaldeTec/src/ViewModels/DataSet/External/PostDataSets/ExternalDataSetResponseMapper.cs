/*
 * Maps an internal data set view model onto the external response shape used by the post-data-sets
 * endpoint. ToExternalDataSetResponse copies plain values across and turns type codes into
 * external enums through the ToEnum extension. It hands nested parts to two private mappers: each
 * transformation's parameters go to the parameter mapper, and access modifiers go to the modifier
 * mapper. Collections are rebuilt as new arrays or lists, and a null collection maps to null
 * rather than to an empty one. The methods keep no shared state.
 */
using System;
using System.Linq;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet.External.GetDataSet;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets
{
    internal static class ExternalDataSetResponseMapper
    {
        /// <summary>
        /// The source itself must not be null, because its members are read without a null check.
        /// Fields and Transformations use ?. so that a missing collection gives a null array. The
        /// order of items in each collection is kept.
        /// </summary>
        internal static ExternalDataSetResponse ToExternalDataSetResponse(this DataSetViewModel source)
        {
            return new ExternalDataSetResponse
            {
                Id = source.Id,
                Name = source.Name,
                Description = source.Description,
                DateModified = source.DateModified,
                CreateDate = source.CreateDate,
                DataSourceId = source.DataSourceId,
                DataSourceType = source.DataSourceType,
                DataSourceTypeId = source.DataSourceTypeId?.ToEnum<ExternalDataSourceType>(),
                Params = source.Params,
                Fields = source.Fields?.Select(field => new ExternalDataSetPageFieldResponse
                {
                    Id = field.Id,
                    DataType = field.DataType.ToEnum<ExternalDataSetFieldDataType>(),
                    ColumnName = field.ColumnName,
                    ColumnAlias = field.ColumnAlias,
                    FieldType = field.FieldType.ToEnum<ExternalDataSetFieldType>(),
                    Nullable = field.Nullable
                }).ToArray(),
                Transformations = source.Transformations?.Select(transformation => new ExternalDataSetPageTransformationResponse
                {
                    TransformationType = transformation.TransformationType?.ToEnum<ExternalDataSetTransformationType>(),
                    SortOrder = transformation.SortOrder,
                    HasError = transformation.HasError,
                    TransformationParams = ToExternalDataSetPageTransformParametersResponse(transformation.TransformationParams)
                }).ToArray(),
                EtlLoadStatus = source.EtlLoadStatus,
                EtlLoadComment = source.EtlLoadComment,
                EtlLoadedDateTime = source.EtlLoadedDateTime,
                EtlPlanedDateTime = source.EtlPlanedDateTime,
                EtlLoadStatusPrev = source.EtlLoadStatusPrev,
                DataSourceName = source.DataSourceName,
                OwnerId = source.OwnerId,
                OwnerName = source.OwnerName,
                AccessModifiers = source.AccessModifiers.ToExternalDataSetResourceModifierResponse(),
                ApplicationId = source.ApplicationId,
                EtlTransferStart = source.EtlTransferStart,
                ForceTransferStart = source.ForceTransferStart,
                ParentDatasetId = source.ParentDatasetId,
                HasChildren = source.HasChildren,
                IsDirect = source.IsDirect
            };
        }

        /// <summary>
        /// Returns null when there are no parameters. Otherwise it copies each setting and converts
        /// every optional code with ?.ToEnum, so an unset code stays null.
        /// </summary>
        private static ExternalDataSetPageTransformParametersResponse? ToExternalDataSetPageTransformParametersResponse(this TransformParameters parameters)
        {
            return parameters == null
                ? null
                : new ExternalDataSetPageTransformParametersResponse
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
                    Filters = parameters.Filters?.Select(group => group.Select(filter => new ExternalDataSetPageTransformFilterResponse
                    {
                        ColumnAlias = filter.ColumnAlias,
                        ColumnName = filter.ColumnName,
                        FilterType = filter.FilterType.ToEnum<ExternalFilterType>(),
                        Values = filter.Values,
                        Join = filter.Join?.ToEnum<ExternalJoinType>(),
                        ColumnType = filter.ColumnType
                    }).ToList()).ToList(),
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
                    NewColumns = parameters.NewColumns?.Select(column => new ExternalDataSetPageTransformNewColumnResponse
                    {
                        NewName = column.NewName,
                        ColumnName = column.ColumnName,
                        AggregateFunction = column.AggregateFunction.ToEnum<ExternalFunctionType>()
                    }).ToList(),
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

        /// <summary>
        /// Self, Children and Parent are passed by position, so their order has to match the
        /// response constructor's parameters.
        /// </summary>
        private static ExternalDataSetResourceModifierResponse? ToExternalDataSetResourceModifierResponse(this ResourceModifierViewModel? modifier)
        {
            return modifier == null
                ? null
                : new ExternalDataSetResourceModifierResponse(modifier.Self, modifier.Children, modifier.Parent);
        }
    }
}
