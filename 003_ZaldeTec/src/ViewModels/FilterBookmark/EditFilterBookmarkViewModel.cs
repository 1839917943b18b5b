namespace ZaldeTec.ViewModels.FilterBookmark
{
    /// <summary>
    /// The editable fields of a bookmark; IsPublic makes it shared, otherwise it is personal.
    /// </summary>
    public sealed record EditFilterBookmarkViewModel
    {
        public string Name { get; set; }
        public string? Description { get; set; }

        public bool IsPublic { get; set; }
        public bool IsHidden { get; set; }
    }
}
