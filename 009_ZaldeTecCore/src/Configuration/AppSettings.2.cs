/*
 * Two boolean flags; the visualization one is init-only, the other mutable.
 */
namespace ZaldeTec.Core.Configuration;

public sealed class AppSettings
{
    public bool IsJsVisualizationDisabled { get; init; }
    public bool ReturnQueryWithData { get; set; }
}
