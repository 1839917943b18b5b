/*
 * Carries one dashboard item in the application export format as System.Text.Json data and turns
 * it back into a DashboardItem entity through AutoMapper. Its nested lists hold the item's fields,
 * filters, conditional displays and formats, drill states, navigation and bookmark actions,
 * reference lines, total modes and custom value configs, each as its own export view. Unlike its
 * siblings it does not implement IImportable: its Import also takes the owning application, so the
 * mapping can be handed that application's FlatGraphConfigs alongside the item's own data.
 */
using System.Text.Json;
using ZaldeTec.Database.Models.Enums;
using System.Text.Json.Serialization;
using AutoMapper;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Entities;
using DashboardItemFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.DashboardItemFilter;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

public sealed class DashboardItemExportView
{
    /// <summary>
    /// Every collection and ViewSettings start non-null, so a JSON document that omits one of these
    /// keys deserializes with an empty list or default settings. Only an explicit JSON null leaves
    /// such a property null.
    /// </summary>
    public DashboardItemExportView()
    {
        Fields = new List<DashboardItemFieldExportView>();

        Filters = new List<DashboardItemFilterExportView>();

        ConditionalDisplays = new List<DashboardItemConditionalDisplayExportView>();
        
        ConditionalFormats  = new List<DashboardItemConditionalFormatExportView>();
        
        ViewSettings = new DashboardItemBaseViewSettingsExportView();
        
        DrillStates = new List<DashboardItemDrillStateExportView>();

        NavigationActions = new List<DashboardItemNavigationActionExportView>();
        
        BookmarkActions = new List<DashboardItemBookmarkActionExportView>();
        
        ReferenceLineExportViews = new List<ReferenceLineExportView>();
        
        TotalModeDataSettingsExportViews = new List<TotalModeDataSettingsExportView>();

        CustomValuesConfigExportViews = new List<CustomValuesConfigExportView>();
    }

    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }
    
    /// <summary>
    /// Raw JSON is kept as a parsed document rather than a typed model, so its shape is not checked
    /// here.
    /// </summary>
    [JsonPropertyName("flatGraphConfigs")]
    public JsonDocument FlatGraphConfigs { get; set; }

    [JsonPropertyName("graphType")]
    public GraphType? GraphType { get; set; }

    [JsonPropertyName("parentId")]
    public int? ParentId { get; set; }

    [JsonPropertyName("selectedTabIndex")]
    public int SelectedTabIndex { get; set; }

    [JsonPropertyName("filters")]
    public List<DashboardItemFilterExportView> Filters { get; set; }

    [JsonPropertyName("conditionalDisplays")]
    public List<DashboardItemConditionalDisplayExportView> ConditionalDisplays { get; set; }

    [JsonPropertyName("conditionalFormats")]
    public List<DashboardItemConditionalFormatExportView> ConditionalFormats { get; set; }

    [JsonPropertyName("viewSettings")]
    public DashboardItemBaseViewSettingsExportView ViewSettings { get; set; }

    [JsonPropertyName("drillStates")]
    public List<DashboardItemDrillStateExportView> DrillStates { get; set; }

    /// <summary>
    /// The JSON key is "navigateActions", not a name derived from the property, so exported files
    /// use that spelling.
    /// </summary>
    [JsonPropertyName("navigateActions")]
    public List<DashboardItemNavigationActionExportView> NavigationActions { get; set; }

    [JsonPropertyName("bookmarkActions")]
    public List<DashboardItemBookmarkActionExportView> BookmarkActions { get; set; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; set; }

    [JsonPropertyName("referenceLines")]
    public List<ReferenceLineExportView> ReferenceLineExportViews { get; set; }

    [JsonPropertyName("totalModes")]
    public List<TotalModeDataSettingsExportView> TotalModeDataSettingsExportViews { get; set; }
    
    [JsonPropertyName("customValuesConfig")]
    public List<CustomValuesConfigExportView> CustomValuesConfigExportViews { get; set; }
    /// <summary>
    /// The attribute still applies to the property below despite the blank line, giving it the JSON
    /// name "fields".
    /// </summary>
    [JsonPropertyName("fields")]

    public List<DashboardItemFieldExportView> Fields { get; set; }

    /// <summary>
    /// Passes app.FlatGraphConfigs into the AutoMapper call under the Items key "AppGraphConfigs".
    /// Resolvers in the DashboardItem mapping can read it from the resolution context's Items, and
    /// their key string must match this one exactly.
    /// </summary>
    public DashboardItem Import(IMapper mapper, Database.Entities.Application app)
    {
        return mapper.Map<DashboardItem>(this,
            opt => { opt.Items.Add("AppGraphConfigs", app.FlatGraphConfigs); });
    }
}
