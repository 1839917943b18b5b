/*
 * Checks ToPagedList, which takes one page of a query and counts the whole query, whether it is
 * given an IQueryPaging or a page number and size.
 */
using Xunit;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.Tests.Core;

public class PagingTests
{
    private sealed record Paging(int? PageNumber, int? PageSize) : IQueryPaging;

    [Fact]
    public void A_page_request_takes_its_page_and_counts_all_items()
    {
        // Page 2 with size 2 skips items 1 and 2 of the range 1..5 and takes 3 and 4, while
        // TotalCount still counts all five items.
        var page = Enumerable.Range(1, 5).AsQueryable().ToPagedList(new Paging(2, 2));

        Assert.Equal([3, 4], page.Data);
        Assert.Equal(5, page.TotalCount);
    }

    [Fact]
    public void Without_a_page_size_every_item_is_returned()
    {
        // With a null PageSize the page number 3 has no effect, and all five items come back.
        var page = Enumerable.Range(1, 5).AsQueryable().ToPagedList(new Paging(3, null));

        Assert.Equal(5, page.Data.Count);
    }

    [Fact]
    public void Page_number_and_size_below_one_are_clamped_to_one()
    {
        // Both zero values become one, so the first page of size one holds only the item 1.
        var page = Enumerable.Range(1, 5).AsQueryable().ToPagedList(0, 0);

        Assert.Equal([1], page.Data);
        Assert.Equal(5, page.TotalCount);
    }
}
