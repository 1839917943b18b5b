using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration.Interfaces;

namespace ZaldeTec.Core.Configuration;

/// <summary>
/// Représente la section de configuration liée aux paramètres Logging dans le fichier appsettings.json.
/// </summary>
public sealed class LoggingSettings : ISettings
{
    /// <inheritdoc/>
    [JsonIgnore]
    public string Section => "Logging";

    /// <summary>
    /// Le niveau de log des requêtes HTTP annulés (<see cref="OperationCanceledException"/>).
    /// Autorisées : <see cref="LogLevel.None"/>, <see cref="LogLevel.Warning"/> ou <see cref="LogLevel.Information"/>.
    /// </summary>
    public LogLevel CancelledHttpLogLevel { get; init; } = LogLevel.None;
}

/// <summary>
/// Validation des options relative aux logs.
/// </summary>
public sealed class LoggingSettingsValidator
    : IValidateOptions<LoggingSettings>
{
    /// <summary>
    /// Any other level, such as Error or Debug, fails options validation.
    /// </summary>
    private static readonly LogLevel[] AllowedLogLevels =
    [
        LogLevel.None,
        LogLevel.Warning,
        LogLevel.Information
    ];

    /// <inheritdoc />
    public ValidateOptionsResult Validate(string? name, LoggingSettings settings)
    {
        // The check compares enum values, so a numeric value outside these three also fails.
        if (!AllowedLogLevels.Contains(settings.CancelledHttpLogLevel))
        {
            // The message names the full key, for example "Logging:CancelledHttpLogLevel", and
            // lists None, Warning and Information.
            return ValidateOptionsResult.Fail(
                $"Error validation the config '{settings.Section}:{nameof(LoggingSettings.CancelledHttpLogLevel)}'. "
                + $"Invalid value '{settings.CancelledHttpLogLevel}'. "
                + $"Allowed values: {string.Join(", ", AllowedLogLevels)}.");
        }

        return ValidateOptionsResult.Success;
    }
}
