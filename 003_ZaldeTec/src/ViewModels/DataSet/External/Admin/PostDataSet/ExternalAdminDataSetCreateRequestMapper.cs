/*
 * Translates an external admin request to create a data set into the internal
 * CreateDataSetByAdminRequest. Scalar values are copied unchanged. Fields, transformations and
 * each transformation's parameters are rebuilt as internal types, and each external enum value
 * goes through ToEnum to the matching internal enum. Nested collections are copied element by
 * element in their original order. A missing collection or parameter block stays null rather than
 * becoming empty. The public method passes each transformation's parameters to the private helper
 * below it.
 */
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet;

static class ExternalAdminDataSetCreateRequestMapper
{
    /// <summary>
    /// Builds the result in one object initializer. Select followed by ToArray builds the field and
    /// transformation arrays right away, so the result holds new arrays rather than lazy queries
    /// over the request's collections.
    /// </summary>
    internal static CreateDataSetByAdminRequest ToCreateDataSetByAdminRequest(this ExternalAdminDataSetCreateRequest request) => new() {
        Id = request.Id,
        Name = request.Name,
        Description = request.Description,
        DataSourceId = request.DataSourceId,
        Params = request.Params,
        Fields = request.Fields?.Select(
            field => new DataSetField_ByAdminRequest {
                DataType = field.DataType.ToEnum<Core.Enums.DataSetFieldDataType>(),
                ColumnName = field.ColumnName,
                ColumnAlias = field.ColumnAlias,
                FieldType = field.FieldType.ToEnum<Core.Enums.DataSetFieldType>()
            }
        )
        .ToArray(),
        Transformations = request.Transformations?.Select(
            transformation => new DataSetTransformation_ByAdminRequest {
                TransformationType = transformation.TransformationType?.ToEnum<DataSetTransformationType>(),
                SortOrder = transformation.SortOrder,
                HasError = transformation.HasError,
                TransformationParams = transformation.TransformationParams?.ToTransformParametersByAdminRequest()
            }
        )
        .ToArray(),
        ApplicationId = request.ApplicationId,
        EtlTransferStart = request.EtlTransferStart,
        ForceTransferStart = request.ForceTransferStart,
        isDirect = request.IsDirect
    };

    /// <summary>
    /// Returns null for a null parameter block. Otherwise it copies every value into a new
    /// TransformParameters_ByAdminRequest and converts the enum-typed ones.
    /// </summary>
    static TransformParameters_ByAdminRequest? ToTransformParametersByAdminRequest(this ExternalAdminDataSetCreateTransformParametersRequest parameters) {
        if (parameters is null) {
            return null;
        }

        return new() {
            ColumnNames = parameters.ColumnNames,
            ColumnAliases = parameters.ColumnAliases,
            ColumnName = parameters.ColumnName,
            NewName = parameters.NewName,
            OldName = parameters.OldName,
            NewType = parameters.NewType?.ToEnum<Core.Enums.DataSetFieldDataType>(),
            SortType = parameters.SortType?.ToEnum<Core.Enums.ConfigSortType>(),
            Filters = parameters.Filters?.Select(
                group => group.Select(
                    filter => new TransformFilter {
                        ColumnAlias = filter.ColumnAlias,
                        ColumnName = filter.ColumnName,
                        FilterType = filter.FilterType.ToEnum<Core.Enums.FilterType>(),
                        Values = filter.Values,
                        Join = filter.Join?.ToEnum<Core.Enums.JoinType>(),
                        ColumnType = filter.ColumnType
                    }
                )
                .ToList()
            )
            .ToList(),
            TransformationMode = parameters.TransformationMode?.ToEnum<TransformationMode>(),
            TransformationDirection = parameters.TransformationDirection?.ToEnum<TransformationDirection>(),
            OldValue = parameters.OldValue,
            NewValue = parameters.NewValue,
            Count = parameters.Count,
            StartIndex = parameters.StartIndex,
            EndIndex = parameters.EndIndex,
            Delimiter = parameters.Delimiter,
            Formula = parameters.Formula,
            OrderBy = parameters.OrderBy,
            NewColumns = parameters.NewColumns?.Select(
                column => new TransformNewColumns {
                    NewName = column.NewName,
                    ColumnName = column.ColumnName,
                    AggregateFunction = column.AggregateFunction.ToEnum<Core.Enums.Function.FunctionType>()
                }
            )
            .ToList(),
            ColumnAlias = parameters.ColumnAlias,
            TargetDataSetId = parameters.TargetDataSetId,
            TargetDataSetName = parameters.TargetDataSetName,
            TargetDataColumnSetId = parameters.TargetDataColumnSetId,
            TargetDataColumnName = parameters.TargetDataColumnName,
            TargetDataColumnAlias = parameters.TargetDataColumnAlias,
            JoinType = parameters.JoinType?.ToEnum<Database.Models.Enums.DataSetJoinType>(),
            UnionType = parameters.UnionType?.ToEnum<Database.Models.Enums.UnionType>(),
            UnionMode = parameters.UnionMode?.ToEnum<Database.Models.Enums.UnionMode>()
        };
    }
}
