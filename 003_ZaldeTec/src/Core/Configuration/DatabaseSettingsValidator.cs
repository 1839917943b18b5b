/*
 * Validates DatabaseSettings by reading the raw ConnectionMode string under the settings section
 * from IConfiguration and checking it against the names of DataWarehouseViewConnectionMode. A
 * missing key passes, and a blank or unknown value fails. Failure texts come from the shared
 * localizer, with the invalid-value message wrapped in a general configuration error that names
 * the full key.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;

namespace ZaldeTec.Core.Configuration
{
    /// <summary>
    /// Валидация общих настроек модуля хранения данных.
    /// </summary>
    public sealed class DatabaseSettingsValidator : IValidateOptions<DatabaseSettings>
    {
        private readonly IConfiguration _configuration;
        private readonly IStringLocalizer<SharedResource> _localizer;
        /// <summary>
        /// The enum names are upper-cased once for the type, so matching ignores letter case and
        /// error messages list the modes in capitals, separated by commas.
        /// </summary>
        private static readonly string[] AllowedConnectionModes = Enum.GetNames<DataWarehouseViewConnectionMode>()
            .Select(x => x.ToUpperInvariant())
            .ToArray();
        private const string ConfigValidationErrorMessageResourceKey = "ConfigValidationErrorMessage";
        private const string InvalidConnectionModeValueResourceKey = "InvalidConnectionModeValue";
        private const string DatabaseSettingsNullConfigurationResourceKey = "DatabaseSettingsNullConfiguration";

        /// <summary>
        /// Инициализирует валидатор настроек хранилища.
        /// </summary>
        /// <param name="configuration">Конфигурация, из которой будут прочитаны runtime-значения.</param>
        /// <param name="localizer">Локализатор, через который будут сформированы сообщения проверки.</param>
        public DatabaseSettingsValidator(IConfiguration configuration, IStringLocalizer<SharedResource> localizer)
        {
            _configuration = configuration;
            _localizer = localizer;
        }

        /// <summary>
        /// Валидирует значения раздела DatabaseSettings.
        /// </summary>
        /// <param name="name">Имя конфигурационного профиля.</param>
        /// <param name="settings">Проверяемый набор настроек.</param>
        /// <returns>Результат валидации с текстом ошибки, если настройки некорректны.</returns>
        public ValidateOptionsResult Validate(string name, DatabaseSettings settings)
        {
            if (settings is null)
            {
                return ValidateOptionsResult.Fail(_localizer[DatabaseSettingsNullConfigurationResourceKey, "DatabaseSettings"]);
            }

            // nameof on a member path yields only the last name, so with Section
            // "DatabaseSettings" this builds
            // "DatabaseSettings:DataWarehouse:Sources:Views:ConnectionMode".
            string connectionModeSettingName = $"{settings.Section}:{nameof(DatabaseSettings.DataWarehouse)}:{nameof(DatabaseSettings.DataWarehouse.Sources)}:{nameof(DatabaseSettings.DataWarehouse.Sources.Views)}:{nameof(DatabaseSettings.DataWarehouse.Sources.Views.ConnectionMode)}";
            // The value is read as text from configuration rather than from the bound settings, so
            // the check sees exactly what was written.
            var configuredConnectionMode = _configuration[connectionModeSettingName];

            // An absent key is accepted, because the setting is then simply not configured.
            if (configuredConnectionMode is null)
            {
                return ValidateOptionsResult.Success;
            }

            // Empty or whitespace-only text fails and is shown as "<empty>" in the message.
            if (string.IsNullOrWhiteSpace(configuredConnectionMode))
            {
                return ValidateOptionsResult.Fail(CreateFailureMessage(connectionModeSettingName, BuildInvalidConnectionModeMessage(configuredConnectionMode)));
            }

            // Trimming and upper-casing let a value with surrounding spaces or any letter case
            // match an enum name.
            var normalizedConnectionMode = configuredConnectionMode.Trim().ToUpperInvariant();
            if (!AllowedConnectionModes.Contains(normalizedConnectionMode))
            {
                return ValidateOptionsResult.Fail(CreateFailureMessage(connectionModeSettingName, BuildInvalidConnectionModeMessage(configuredConnectionMode)));
            }

            return ValidateOptionsResult.Success;
        }

        private string BuildInvalidConnectionModeMessage(string rawConnectionMode)
        {
            // The reported value is the trimmed original text, not the upper-cased form used for
            // matching.
            var currentValue = string.IsNullOrWhiteSpace(rawConnectionMode)
                ? "<empty>"
                : rawConnectionMode.Trim();

            return _localizer[InvalidConnectionModeValueResourceKey, currentValue, string.Join(", ", AllowedConnectionModes)];
        }

        private string CreateFailureMessage(string configName, string message)
        {
            // The localized template receives the full key path and the inner message as its two
            // arguments.
            return _localizer[ConfigValidationErrorMessageResourceKey, configName, message];
        }
    }
}
