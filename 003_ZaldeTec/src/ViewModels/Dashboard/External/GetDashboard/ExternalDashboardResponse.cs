using ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Response;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard;

/// <summary>
/// Model s daty dashboardu.
/// </summary>
public sealed record ExternalDashboardResponse
{
    /// <summary>
    /// Z√°kladn√≠ informace o dashboardu.
    /// </summary>
    public required ExternalDashboardDetailsResponse Dashboard { get; init; }

    /// <summary>
    /// Polo≈æky z dashboardu.
    /// </summary>
    public List<ExternalDashboardItemResponse>? Items { get; init; }

    /// <summary>
    /// URL mapov√Ωch dla≈ædic u≈æivatele, ve slo≈æen√©m form√°tu.
    /// </summary>
    public string? TileLayerUrl { get; init; }

    /// <summary>
    /// Aplikovan√© FE a BE filtry.
    /// </summary>
    [JsonPropertyName("applied_filters")]
    public required IEnumerable<IEnumerable<ExternalDashboardAppliedFilterItemResponse>> AppliedFilters { get; init; }

    /// <summary>
    /// Konfigurace graf≈Ø p≈ôi≈ôazen√Ωch k aplikaci.
    /// </summary>
    [JsonPropertyName("application_flat_graph_configs")]
    public JsonDocument? ApplicationFlatGraphConfigs { get; init; }

    /// <summary>
    /// Identifikuje zda je k dispozici autoulo≈æen√Ω dashboard.
    /// </summary>
    public bool HasAutosavedData { get; init; }

    /// <summary>
    /// Identifikuje zda u≈æivatel ji≈æ z√°kladn√≠ filtry zmƒõnil.
    /// </summary>
    public bool HasUserFilters { get; init; }

    /// <summary>
    /// Indetifikuje zda je mo≈æn√© vyu≈æ√≠t historii filtr≈Ø dashboardu (Undo) pro krok zpƒõt.
    /// </summary>
    public bool HasFilterUndo { get; init; }

    /// <summary>
    /// Indetifikuje zda je mo≈æn√© vyu≈æ√≠t historii filtr≈Ø dashboardu (Redo) pro krok vpƒõ≈ôed.
    /// </summary>
    public bool HasFilterRedo { get; init; }

    /// <summary>
    /// Informace o √∫prav√°ch (override) metadat dat z dashboardu specificky pro aktu√°ln√≠ho u≈æivatele.
    /// </summary>
    public IEnumerable<ExternalDashboardVariableOverrideResponse>? VariableOverrides { get; init; }

    /// <summary>
    /// Identifik√°tor nastaven√©ho themu dla≈ædice.
    /// </summary>
    public int SelectedThemeId { get; init; }

    /// <summary>
    /// Je povoleno spou≈°tƒõn√≠ JavaScriptov√Ωch vizualizac√≠ v dashboardu? Pokud je nastaveno na `true` a pokus se o vykreslen√≠ JavaScriptov√© vizualizace, bude zobrazena zpr√°va o zak√°z√°n√≠.
    /// </summary>
    [JsonPropertyName("isJsVisualizationDisabled")]
    public bool IsJsVisualizationDisabled { get; init; }
}
