/*
 * Carries two application flags, both false unless set at initialization.
 */
namespace ZaldeTec.Core.Configuration;

public sealed class AppSettings
{
    public bool IsJsVisualizationDisabled { get; init; }

    public bool ReturnQueryWithData { get; init; }
}
