namespace ZaldeTec.ViewModels.UserActiveTabs;

/// <summary>
/// The tab a user last opened in a dashboard item with tabs.
/// </summary>
public sealed class ActiveTabViewModel
{
    /// <summary>
    /// Id of the dashboard item with tabs.
    /// </summary>
    public int ItemId { get; set; }

    /// <summary>
    /// Index of the open tab.
    /// </summary>
    public int ActiveTabIndex { get; set; }
}
