using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem;

/// <summary>
/// Запрос добавления/изменения элемента дашборда
/// </summary>
public sealed record ExternalAdminDashboardItemCreateRequest
{
      /// <summary>
      /// Id дашборда
      /// </summary>
      [JsonPropertyName("dashboardId")]
      public int DashboardId { get; init; }

      /// <summary>
      /// Элемент
      /// </summary>
      [JsonPropertyName("dashboardItem")]
      public ExternalAdminDashboardItemCreateItemRequest DashboardItem { get; init; } = null!;
}
