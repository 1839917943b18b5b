/*
 * Converts an external page request into the core DataSourcePageRequest used by the query layer.
 * The public extension method copies paging, search text and source selection straight across. It
 * hands the sort array and the filter object to two private helpers, which pass each column to the
 * shared filter mappers or to ToEnum.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.ViewModels.DataSource.External.PostDataSources.RequestModels;

namespace ZaldeTec.ViewModels.DataSource.External.PostDataSources;

internal static class ExternalDataSourcePageRequestMapper
{
    /// <summary>
    /// Sort and Filters stay null when absent rather than becoming empty values. A sort array of
    /// three entries becomes three DataSourceOrdering items in the same order.
    /// </summary>
    internal static DataSourcePageRequest ToDataSourcePageRequest(
        this ExternalDataSourcePageRequest request)
    {
        return new DataSourcePageRequest(
            request.PageNumber,
            request.PageSize,
            request.SearchText,
            request.Sort is not null ? Array.ConvertAll(request.Sort, ToDataSourceOrdering) : null,
            request.Filters is not null ? ToDataSourceFilter(request.Filters) : null,
            request.SelectedDataSources,
            request.CurrentDataSourceId);
    }

    /// <summary>
    /// Maps all seven filter columns one to one. Id and Category share the integer mapper, and
    /// CreateDate (JSON name dateCreated) goes through the nullable-date mapper.
    /// </summary>
    private static DataSourceFilter ToDataSourceFilter(
        ExternalDataSourceFilterRequest filter)
    {
        return new DataSourceFilter
        {
            Id = ExternalDataSourceFilterModelsMapper.ToIntegerFilter(filter.Id),
            Name = ExternalDataSourceFilterModelsMapper.ToStringFilter(filter.Name),
            Description = ExternalDataSourceFilterModelsMapper.ToStringFilter(filter.Description),
            Category = ExternalDataSourceFilterModelsMapper.ToIntegerFilter(filter.Category),
            OwnerName = ExternalDataSourceFilterModelsMapper.ToStringFilter(filter.OwnerName),
            DataSourceType = ExternalDataSourceFilterModelsMapper.ToDataSourceTypeFilter(filter.DataSourceType),
            CreateDate = ExternalDataSourceFilterModelsMapper.ToNullableDateFilter(filter.CreateDate)
        };
    }

    /// <summary>
    /// The ordering carries six columns, with no Category entry, and each column's value is turned
    /// into a SortDirection by ToEnum.
    /// </summary>
    private static DataSourceOrdering ToDataSourceOrdering(
        ExternalDataSourceOrderingRequest ordering)
    {
        return new DataSourceOrdering
        {
            Id = ordering.Id.ToEnum<SortDirection>(),
            Name = ordering.Name.ToEnum<SortDirection>(),
            Description = ordering.Description.ToEnum<SortDirection>(),
            OwnerName = ordering.OwnerName.ToEnum<SortDirection>(),
            DataSourceType = ordering.DataSourceType.ToEnum<SortDirection>(),
            CreateDate = ordering.CreateDate.ToEnum<SortDirection>()
        };
    }
}
