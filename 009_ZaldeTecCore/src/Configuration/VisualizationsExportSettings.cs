/*
 * Binds the VisualizationsExport section, and the validator rejects, through the options pipeline,
 * a row cap outside 0 to one million.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration.Interfaces;
using ZaldeTec.Core.Infrastructure.Helpers;

namespace ZaldeTec.Core.Configuration;

public sealed class VisualizationsExportSettings : ISettings
{
    [JsonIgnore]
    public string Section => "VisualizationsExport";

    /// <summary>
    /// The default equals the validator's upper bound, so an unset value passes.
    /// </summary>
    public int MaxRows { get; init; } = 1_000_000;
}

public sealed class VisualizationsExportSettingsValidator : IValidateOptions<VisualizationsExportSettings>
{
    public ValidateOptionsResult Validate(string? name, VisualizationsExportSettings? options)
    {
        // A null options object is reported as a validation failure instead of throwing.
        if (options is null)
            return ValidateOptionsResult.Fail("Configuration object VisualizationsExportSettings is null.");

        const int positiveRowLimit = 1_000_000;

        // Both bounds are inclusive: 0 and 1,000,000 pass, while -1 or 1,000,001 fail with a
        // message naming VisualizationsExport:MaxRows.
        if (options.MaxRows is < 0 or > positiveRowLimit)
            return ValidateOptionsResult.Fail(
                SettingsHelper.CreateFailureMessage(
                    options.Section + ":MaxRows",
                    $"The value cannot be negative or greater than {positiveRowLimit}, but current value is {options.MaxRows}."));

        return ValidateOptionsResult.Success;
    }
}
