using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboard;

/// <summary>
/// Reply to a dashboard created by an administrator. Adds no members; its whole shape comes from
/// BaseExternalSuccessResponse.
/// </summary>
public sealed record ExternalAdminDashboardCreateResponse : BaseExternalSuccessResponse;
