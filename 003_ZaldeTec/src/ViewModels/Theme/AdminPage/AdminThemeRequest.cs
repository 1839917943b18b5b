/*
 * Admin theme request: every user request field plus a default-theme flag.
 */
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.ViewModels.Theme.AdminPage;

public sealed class AdminThemeRequest : UserThemeRequest
{
    public bool IsDefault { get; set; }
}
