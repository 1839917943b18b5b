/*
 * Converts the internal dashboard list view model into the external response records, mapping the
 * shared and custom lists item by item with the same per-item method; a null list stays null
 * rather than becoming empty.
 */
using System;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboards;

internal static class ExternalDashboardListResponseMapper
{
    internal static ExternalDashboardListResponse ToExternalDashboardListResponse(this DashboardAppViewModel dashboards)
    {
        // ConvertAll builds a new list in the source order, so the two lists keep the count and
        // order they had in the view model.
        return new ExternalDashboardListResponse
        {
            Shared = dashboards.Shared?.ConvertAll(ToExternalDashboardListItemResponse),
            Custom = dashboards.Custom?.ConvertAll(ToExternalDashboardListItemResponse)
        };
    }

    internal static ExternalDashboardListItemResponse ToExternalDashboardListItemResponse(this DashboardViewModel dashboard)
    {
        // Access modifiers are copied into a new record in Self, Children, Parent order, or stay
        // null when the source has none.
        return new ExternalDashboardListItemResponse
        {
            Id = dashboard.Id,
            Name = dashboard.Name,
            Description = dashboard.Description,
            Icon = dashboard.Icon,
            IsPublic = dashboard.IsPublic,
            CanEdit = dashboard.CanEdit,
            CanDelete = dashboard.CanDelete,
            IsFavorite = dashboard.IsFavorite,
            AccessModifiers = dashboard.AccessModifiers == null ? null : new ExternalDashboardListItemResourceModifierResponse(
                dashboard.AccessModifiers.Self,
                dashboard.AccessModifiers.Children,
                dashboard.AccessModifiers.Parent),
            ApplicationId = dashboard.ApplicationId,
            HasBookmarks = dashboard.HasBookmarks
        };
    }
}
