/*
 * Builds one page of results together with the total match count, from either of two sources. With
 * an EF Core IQueryable, filtering, sorting, counting and paging run as database queries. With an
 * in-memory sequence, items are filtered by regex. Both paths end in the five-argument
 * constructor, which copies the page number and size into Pager and appends the page's items to
 * Data.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Helpers;
using System.Text.RegularExpressions;

namespace ZaldeTec.ViewModels.Paginator
{
    /// <summary>
    /// PagedList
    /// </summary>
    /// <typeparam name="T">T</typeparam>
    public class PagedList<T>
    {
        public int TotalCount { get; set; }

        public string SearchText { get; set; }

        public Pager Pager { get; set; } = new Pager();

        public List<T> Data { get; set; } = new List<T>();

        public PagedList() { }
        
        /// <summary>
        /// Pager and Data are created by their initializers, so this constructor only fills them.
        /// </summary>
        public PagedList(List<T> items, int count, int pageNumber, int pageSize, string searchText)
        {
            TotalCount = count;
            SearchText = searchText;
            Pager.CurrentPage = pageNumber;
            Pager.CountOnPage = pageSize;
            Data.AddRange(items);
        }

        public static async Task<PagedList<T>> ToPagedListAsync(IQueryable<T> source,
            int pageNumber, int pageSize, string searchText,
            IEnumerable<string> filtersProperties,
            IEnumerable<string> sortProperties = null,
            IEnumerable<string>? ownerIds = null,
            CancellationToken cancellationToken = new CancellationToken())
        {
            if(!string.IsNullOrEmpty(searchText))
            {
                source = source.AddFilters(filtersProperties, searchText, ownerIds);
            }

            if(sortProperties is not null)
            {
                source = source.AddSorting(sortProperties);
            }

            // Counting after filtering and sorting but before Skip/Take makes TotalCount the
            // number of all matches, not of this page.
            var count = await source.CountAsync(cancellationToken);

            // Pages are 1-based: page 3 with size 10 skips 20 rows and takes rows 21 to 30.
            var items = await source
                .Skip((pageNumber - 1) * pageSize)
                .Take(pageSize).ToListAsync(cancellationToken);

            return new PagedList<T>(items, count, pageNumber, pageSize, searchText);
        }
        
    
        public static PagedList<T> ToPagedList(IEnumerable<T> source, BasePaginator basePaginator, List<Func<T, string>> attributes)
        {
            // Each attribute adds another Where, so an item is kept only if every attribute
            // matches; the escaped pattern matches the search text literally and
            // case-insensitively.
            foreach (var attribute in attributes)
            {
                var pattern = Regex.Escape(basePaginator.SearchText);
                source = source.Where(x => Regex.IsMatch(attribute(x), pattern, RegexOptions.IgnoreCase));
            }

            var count = source.Count();
            var items = source.Skip((basePaginator.Pager.CurrentPage - 1) 
                                    * basePaginator.Pager.CountOnPage)
                                    .Take(basePaginator.Pager.CountOnPage).ToList();

            return new PagedList<T>(items, count, basePaginator.Pager.CurrentPage, 
                                    basePaginator.Pager.CountOnPage, basePaginator.SearchText);
        }
    }
}
