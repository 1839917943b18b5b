/*
 * Translates the externally posted page request into the internal DataSetPageRequest. PageNumber,
 * PageSize and SearchText pass through unchanged, while sort entries and filters are rebuilt field
 * by field. Each filter field is handed to ExternalDataSetPageFilterModelsMapper, and each sort
 * field is converted with ToEnum to SortDirection. A missing Sort or Filters stays null instead of
 * becoming an empty object.
 */
using System;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.RequestModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets;

internal static class ExternalDataSetPageRequestMapper
{
    #region External to internal

    /// <summary>
    /// Array.ConvertAll keeps the order and length of Sort, so the entry at index 0 becomes the
    /// DataSetOrdering at index 0. The MaxLength attribute on Sort is not checked here.
    /// </summary>
    internal static DataSetPageRequest ToDataSetPageRequest(this ExternalDataSetPageRequest request)
        => new(
            request.PageNumber,
            request.PageSize,
            request.SearchText,
            request.Sort is null
                ? null
                : Array.ConvertAll(request.Sort, ToDataSetOrdering),
            request.Filters is null
                ? null
                : ToDataSetFilter(request.Filters)
        );

    /// <summary>
    /// Name, Description, OwnerName and DataSource use string filters, EtlLoadStatus uses an int?
    /// filter, and the four date fields use date filters that keep only Between. A null request
    /// field maps to a null filter.
    /// </summary>
    private static DataSetFilter ToDataSetFilter(ExternalDataSetPageFilterRequest filter)
        => new()
        {
            Name = ExternalDataSetPageFilterModelsMapper.ToStringFilter(filter.Name),
            Description = ExternalDataSetPageFilterModelsMapper.ToStringFilter(filter.Description),
            EtlLoadStatus = ExternalDataSetPageFilterModelsMapper.ToNullableIntegerFilter(filter.EtlLoadStatus),
            EtlPlanedDateTime = ExternalDataSetPageFilterModelsMapper.ToNullableDateFilter(filter.EtlPlanedDateTime),
            EtlsLoadedTime = ExternalDataSetPageFilterModelsMapper.ToNullableDateFilter(filter.EtlsLoadedTime),
            OwnerName = ExternalDataSetPageFilterModelsMapper.ToStringFilter(filter.OwnerName),
            DataSource = ExternalDataSetPageFilterModelsMapper.ToStringFilter(filter.DataSource),
            DateModified = ExternalDataSetPageFilterModelsMapper.ToNullableDateFilter(filter.DateModified),
            CreateDate = ExternalDataSetPageFilterModelsMapper.ToNullableDateFilter(filter.CreateDate),
        };

    /// <summary>
    /// Converts each of the eight sort fields independently, so one entry can carry directions for
    /// several fields.
    /// </summary>
    private static DataSetOrdering ToDataSetOrdering(ExternalDataSetPageOrderingRequest ordering)
        => new()
        {
            Name = ordering.Name.ToEnum<SortDirection>(),
            Description = ordering.Description.ToEnum<SortDirection>(),
            EtlLoadStatus = ordering.EtlLoadStatus.ToEnum<SortDirection>(),
            EtlPlanedDateTime = ordering.EtlPlanedDateTime.ToEnum<SortDirection>(),
            OwnerName = ordering.OwnerName.ToEnum<SortDirection>(),
            DataSource = ordering.DataSource.ToEnum<SortDirection>(),
            DateModified = ordering.DateModified.ToEnum<SortDirection>(),
            CreateDate = ordering.CreateDate.ToEnum<SortDirection>()
        };

    #endregion External to internal
}
