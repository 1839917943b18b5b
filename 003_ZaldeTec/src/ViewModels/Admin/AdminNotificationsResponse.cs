using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Admin;

/// <summary>
/// The admin notifications of CheckExpirationAndOverflow: licence expiration and log storage
/// overflow, one entry each when it applies.
/// </summary>
public sealed class AdminNotificationsResponse
{
    [JsonPropertyName("notifications")]
    public List<AdminNotification> Notifications { get; set; } = [];
}

/// <summary>
/// One admin notification. Type is "LicenseExpiration", "TableLogsOverflow" or "CefLogsOverflow";
/// Date is the expiration or predicted overflow date, if known; Size is the current log storage
/// size in bytes (null for licence expiration).
/// </summary>
public sealed class AdminNotification
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = null!;

    [JsonPropertyName("date")]
    public DateTime? Date { get; set; }

    [JsonPropertyName("size")]
    public long? Size { get; set; }
}
