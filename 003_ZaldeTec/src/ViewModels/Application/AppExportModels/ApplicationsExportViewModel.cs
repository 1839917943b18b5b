using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Application.AppExportModels;

/// <summary>
/// The content of an application export file ("ExportData.txt" in the zip, Base64 of this object's
/// JSON): the applications with their dashboards, and optionally their data sources, data sets,
/// model relationships and security rules. Every list starts empty, so a missing JSON array reads
/// as an empty list.
/// </summary>
public sealed class ApplicationsExportViewModel
{
    [JsonPropertyName("applications")]
    public List<ApplicationExportView> ApplicationViews { get; set; } = [];

    [JsonPropertyName("applicationDataSets")]
    public List<ApplicationDataSetExportView> ApplicationDataSetViews { get; set; } = [];

    [JsonPropertyName("applicationDataSources")]
    public List<ApplicationDataSourceExportView> ApplicationDataSourceViews { get; set; } = [];

    [JsonPropertyName("dataSources")]
    public List<DataSourceExportView> DataSourceViews { get; set; } = [];

    [JsonPropertyName("modelRelationships")]
    public List<ModelRelationshipExportView> RelationshipViews { get; set; } = [];

    [JsonPropertyName("dimensionFilterRelationships")]
    public List<DimensionFilterRelationshipExportView> DimensionFilterRelationships { get; set; } = [];

    [JsonPropertyName("securityRules")]
    public List<SecurityRuleExportView> SecurityRuleExportViews { get; set; } = [];

    /// <summary>
    /// Keeps only the given applications (by their exported id) and what belongs to them: their
    /// data set and data source links, their model relationships, and the data sources that hold a
    /// kept link or a data set linked to a kept application. Security rules and filter
    /// relationships are left as they are.
    /// </summary>
    public void FilterByApplicationIds(IEnumerable<Guid> applicationIds)
    {
        var ids = applicationIds.ToHashSet();

        ApplicationViews = ApplicationViews.Where(a => ids.Contains(a.Id)).ToList();
        ApplicationDataSetViews = ApplicationDataSetViews.Where(a => ids.Contains(a.ApplicationId)).ToList();
        ApplicationDataSourceViews = ApplicationDataSourceViews.Where(a => ids.Contains(a.ApplicationId)).ToList();
        RelationshipViews = RelationshipViews.Where(r => ids.Contains(r.ApplicationId)).ToList();

        var dataSourceIds = ApplicationDataSourceViews.Select(a => a.DataSourceId).ToHashSet();
        var dataSetIds = ApplicationDataSetViews.Select(a => a.DataSetId).ToHashSet();
        DataSourceViews = DataSourceViews
            .Where(d => dataSourceIds.Contains(d.Id) || (d.DataSetViews?.Any(s => dataSetIds.Contains(s.Id)) ?? false))
            .ToList();
    }
}
