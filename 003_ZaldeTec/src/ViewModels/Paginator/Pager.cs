namespace ZaldeTec.ViewModels.Paginator
{
    /// <summary>
    /// Position of a page: its one-based number and its size.
    /// </summary>
    public class Pager
    {
        /// <summary>
        /// One-based page number.
        /// </summary>
        public int CurrentPage { get; set; } = 1;

        /// <summary>
        /// Entries per page.
        /// </summary>
        public int CountOnPage { get; set; }
    }
}
