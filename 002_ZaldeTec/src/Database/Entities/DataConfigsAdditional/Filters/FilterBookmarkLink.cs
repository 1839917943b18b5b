/*
 * Join record linking a filter bookmark to one dimension filter through two non-nullable integer
 * keys.
 */
namespace ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;

public sealed class FilterBookmarkLink
{
    public int Id { get; set; }

    public int FilterBookmarkId { get; set; }
    public FilterBookmark FilterBookmark { get; set; }

    public int FilterId { get; set; }
    public DimensionFilter Filter { get; set; }
}
