using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Database.Entities.Admin;

/// <summary>
/// One row of an admin security rule's matrix: an admin page and the operations allowed on it.
/// </summary>
public sealed class AdminPage
{
    public AdminPageType Key { get; set; }

    public List<AdminPageModifier> Modifiers { get; set; } = [];

    /// <summary>
    /// The menu group of the page (adminPages.json); a divider separates pages of different groups.
    /// </summary>
    public string? Group { get; set; }

    public bool RequireDivider { get; set; }

    /// <summary>
    /// Place of the page within its group (adminPages.json).
    /// </summary>
    public int SortOrder { get; set; }
}

/// <summary>
/// An operation allowed on an admin page.
/// </summary>
public class AdminPageModifier
{
    public AllowOperationType Modifier { get; set; }
}
