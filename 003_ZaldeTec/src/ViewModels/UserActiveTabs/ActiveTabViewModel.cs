namespace ZaldeTec.ViewModels.UserActiveTabs;

/// <summary>
/// The tab a user last opened in a dashboard item with tabs.
/// </summary>
public sealed class ActiveTabViewModel
{
    public int ItemId { get; set; }

    public int ActiveTabIndex { get; set; }
}
