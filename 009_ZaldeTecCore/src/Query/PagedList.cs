using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query;

/// <summary>
/// One page of a result: the page's items and the total number of items before paging.
/// </summary>
public sealed class PagedList<T>
{
    public PagedList()
    {
    }

    /// <param name="data">The items of this page.</param>
    /// <param name="totalCount">All matching items, before paging.</param>
    /// <param name="pageNumber">One-based page number.</param>
    /// <param name="pageSize">Items per page.</param>
    public PagedList(IEnumerable<T> data, int totalCount, int pageNumber, int pageSize)
    {
        Data = data?.ToList() ?? [];
        TotalCount = totalCount;
        PageNumber = pageNumber;
        PageSize = pageSize;
    }

    public List<T> Data { get; set; } = [];

    public int TotalCount { get; set; }

    /// <summary>
    /// Set only by the constructor that describes the page; otherwise 0 and not written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PageNumber { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PageSize { get; init; }

    /// <summary>The same page with its rows made by <paramref name="map"/> from these rows.</summary>
    public PagedList<TResult> Map<TResult>(Func<IEnumerable<T>, IEnumerable<TResult>> map)
        => Map(map(Data));

    /// <summary>The same page (count, number, size) holding <paramref name="data"/>.</summary>
    public PagedList<TResult> Map<TResult>(IEnumerable<TResult> data)
        => new(data, TotalCount, PageNumber, PageSize);
}
