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
    /// <summary>
    /// Graph types that QueryDataService treats apart: the tree variants run without a row
    /// limit; Formula, Pictogram and the trees go through the graph handler even on export;
    /// Pictogram, ImageNext and Gradient never run the main query; Matrix, Gradient and ImageNext
    /// keep the FromCache their handler set. Numbered from 34.
    /// </summary>
    Tree,
    TreeLeaf,
    TreeNode,
    TreeLeafNode,
    Formula,
    Pictogram,
    ImageNext,
    Gradient,
    Matrix,
}
