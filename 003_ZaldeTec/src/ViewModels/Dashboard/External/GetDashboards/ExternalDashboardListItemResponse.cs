using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboards;

/// <summary>
/// Model z√°kladn√≠ch informac√≠ o dashboardu.
/// </summary>
public sealed record ExternalDashboardListItemResponse
{
    /// <summary>
    /// ID dashboardu.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; init; }

    /// <summary>
    /// Jm√©no dashboardu.
    /// </summary>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>
    /// Popis.
    /// </summary>
    [JsonPropertyName("description")]
    public string? Description { get; init; }

    /// <summary>
    /// T≈ô√≠da ikony (FontAwesome).
    /// </summary>
    [JsonPropertyName("icon")]
    public string? Icon { get; init; }

    /// <summary>
    /// Informace zda je sd√≠len√Ω nebo osobn√≠.
    /// </summary>
    [JsonPropertyName("isPublic")]
    public bool IsPublic { get; init; }

    /// <summary>
    /// Informace, zda je mo≈æn√© dashboard editovat.
    /// </summary>
    [JsonPropertyName("canEdit")]
    public bool CanEdit { get; init; }

    /// <summary>
    /// Informace, zda je mo≈æn√© dashboard smazat (nap≈ô. u t√Ωmov√Ωch je zaji≈°tƒõno p≈ôes Access ‚Äì aby nƒõkdo jin√Ω kdo nem√° p≈ô√≠stup neti≈°el shared dashboardy ostatn√≠m).
    /// </summary>
    [JsonPropertyName("canDelete")]
    public bool CanDelete { get; init; }

    /// <summary>
    /// Dashboard je obl√≠ben√Ω.
    /// </summary>
    [JsonPropertyName("isFavorite")]
    public bool IsFavorite { get; init; }

    /// <summary>
    /// P≈ô√≠stupov√© modifik√°tory pro p≈ôid√°v√°n√≠ a odeb√≠r√°n√≠ pr√°v.
    /// </summary>
    public ExternalDashboardListItemResourceModifierResponse? AccessModifiers { get; init; }

    /// <summary>
    /// Identifik√°tor aplikace u dashboardu. V p≈ô√≠padƒõ u glob√°ln√≠ch dashboard≈Ø je 
    /// pro jednoduchost vyplnƒõno stejn√Ωm UID jako u samotn√© aplikace.
    /// </summary>
    [JsonPropertyName("application_id")]
    public Guid ApplicationId { get; init; }

    /// <summary>
    /// Identifikuje, zda je v dashboardu alespo≈à jednou pou≈æit√Ω bookmark.
    /// </summary>
    [JsonPropertyName("hasBookmarks")]
    public bool HasBookmarks { get; init; }
}
