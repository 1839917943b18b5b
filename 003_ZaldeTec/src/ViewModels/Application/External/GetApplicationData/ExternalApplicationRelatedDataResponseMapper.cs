/*
 * Converts an internal related-data response into its external counterpart, copying level by
 * level: access modifiers, then data sources, their data sets and each set's fields. Enum-typed
 * values pass through the ToEnum extension to become the matching external enum types. A null
 * response maps to null. Any null nested collection or modifier stays null rather than becoming
 * empty.
 */
using ZaldeTec.Core.Enums.External;
using ZaldeTec.Core.Extensions;
using ZaldeTec.ViewModels.Application.External.GetApplication;
using ZaldeTec.ViewModels.Application.GetApplicationData;
using System.Linq;

namespace ZaldeTec.ViewModels.Application.External.GetApplicationData;

internal static class ExternalApplicationRelatedDataResponseMapper
{
    internal static ExternalApplicationRelatedDataResponse? ToExternalApplicationRelatedDataResponse(
        this ApplicationRelatedDataResponse? response)
    {
        // Each nested Select ends in ToList, so the result holds lists built at mapping time
        // rather than deferred queries over the source. For example, a source with two data sets
        // of three fields each yields one list of two sets, each with a list of three fields.
        return response is not null ? new()
        {
            AccessModifiers = response.AccessModifiers is not null
                ? new()
                {
                    Self = response.AccessModifiers.Self,
                    Children = response.AccessModifiers.Children,
                    Parent = response.AccessModifiers.Parent
                }
                : null,
            Data = response.Data?.Select(dataSource => new ExternalApplicationRelatedDataSourceResponse
            {
                Id = dataSource.Id,
                Name = dataSource.Name,
                DataSourceType = dataSource.DataSourceType.ToEnum<ExternalDataSourceType>(),
                DataSets = dataSource.DataSets?.Select(dataSet => new ExternalApplicationRelatedDataSetResponse()
                {
                    Id = dataSet.Id,
                    Name = dataSet.Name,
                    IsDirect = dataSet.IsDirect,
                    Fields = dataSet.Fields?.Select(field => new ExternalApplicationDataSetFieldResponse()
                    {
                        FieldId = field.FieldId,
                        FieldType = field.FieldType.ToEnum<ExternalDataSetFieldType>(),
                        Column = field.Column,
                        Alias = field.Alias,
                        DataType = field.DataType.ToEnum<ExternalDataSetFieldDataType>(),
                    }).ToList()
                }).ToList()
            }).ToList(),
        } : null;
    }
}
