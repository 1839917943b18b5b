namespace ZaldeTec.ViewModels.Paginator
{
    /// <summary>
    /// Base of the paged list requests and responses: the search text and the page.
    /// </summary>
    public class BasePaginator
    {
        public string SearchText { get; set; } = string.Empty;

        public Pager Pager { get; set; } = new Pager();
    }
}
