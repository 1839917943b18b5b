namespace ZaldeTec.Database.Models.Enums;

public enum GraphType
{
    Unspecified = 0,
    line,
    area,
    column,
    bar,
    pie,
    table,
    pivot_table,
    kpi,
    gauge,
    bubble,
    filter,
    image,
    combo,
    waterfall,
    js,
    map,
    button,
    container,
    process_graph,
    geoheatmap,
    geomap,
    sankey,
    jsTable,
    radar,
    text,
    funnel,
    /// <summary>
    /// Pinned to 28, so 27 is unused and the members after it follow as 29, 30 and 31.
    /// </summary>
    treemap = 28,
    variableControl,
    heatmap,
    boxPlot,
    /// <summary>
    /// The two kinds of a visualization (user code, the Visualizations page); the visualization
    /// request accepts only these. Numbered after boxPlot: 32 and 33.
    /// </summary>
    Custom,
    External,
}
