/*
 * Conditional-format block attached to a dashboard item, whose rules and target are read and
 * written through dedicated custom converters.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;
using ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.Converters;

namespace ZaldeTec.ViewModels.Dashboard.External.Admin.PostDashboardItem.CommonModels;

public sealed record ExternalAdminDashboardItemCreateDataRelatedConditionalFormat
{
    /// <summary>
    /// JsonIgnore keeps this out of both serialization and deserialization, so it is only set in
    /// code.
    /// </summary>
    [JsonIgnore] public string? Data { get; init; }
    
    [JsonConverter(typeof(ExternalAdminDashboardItemCreateConditionalFormatRuleConverter))]
    public List<ExternalAdminDashboardItemCreateConditionalFormatRule>? Rules { get; set; }
    
    [JsonConverter(typeof(ExternalAdminDashboardItemCreateConditionalFormatTargetsConverter))]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public ExternalConditionalFormatTargets? Target { get; set; }
}
