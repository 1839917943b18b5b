using System.ComponentModel;

namespace ZaldeTec.Database.Models.Enums;

public enum DashboardItemActionType
{
    /// <summary>
    /// New bookmark type.
    /// It contains link to a specified page. When invoked, page redirect is performed.
    /// </summary>
    [Description("bookmark")] Bookmark = 0,

    /// <summary>
    /// Redirect navigation action.
    /// Used to redirect to a specified URL. Internal navigation is preferred.
    /// It does not have to start with ASP.NET VIRTUAL_DIR, such redirect are allowed to any page, including external.
    /// </summary>
    [Description("navigation")]
    Navigate = 1,

    /// <summary>
    /// This shares the "navigation" description with Navigate, so the description alone cannot tell
    /// them apart. Use the numeric value instead.
    /// </summary>
    [Description("navigation")]
    ExternalNavigate = 2
}
