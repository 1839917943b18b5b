/*
 * Converts the increment-settings interface to and from JSON by using the Type discriminator to
 * pick one of three concrete settings classes. Write serializes the value as the class that
 * matches its Type, so the properties of that subclass are written too. Read parses the value once
 * into a buffered document and deserializes it as the simple model just to learn Type. It then
 * deserializes again as the matching concrete class and checks it with that class's validator, so
 * invalid input throws instead of returning a partly filled model.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.DataHandlers.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

/// <summary>
/// Конвертер десериализации/сериализации настроек инкрементального обновления
/// </summary>
public sealed class IncrementSettingConverter : JsonConverter<IIncrementSettingsViewModel>
{
    /// <inheritdoc />
    public override bool HandleNull
        => true;

    /// <inheritdoc />
    public override void Write(Utf8JsonWriter writer, IIncrementSettingsViewModel? value, JsonSerializerOptions options)
    {
        // HandleNull is true, so a null value reaches this method and is written as a JSON null
        // literal.
        if (value is null)
            writer.WriteNullValue();
        else
        {
            switch (value.Type)
            {
                case IncrementalTransferMode.Simple:
                    JsonSerializer.Serialize(writer, value as SimpleIncrementSettingsViewModel, options);
                    break;
                case IncrementalTransferMode.ByField:
                    JsonSerializer.Serialize(writer, value as IncrementSettingsWithFieldViewModel, options);
                    break;
                case IncrementalTransferMode.ByFieldAndOffset:
                    JsonSerializer.Serialize(writer, value as IncrementSettingsWithFieldAndOffsetViewModel, options);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(value.Type), value.Type, "Unknown incremental transfer mode");
            }
        }
    }

    /// <inheritdoc />
    public override IIncrementSettingsViewModel? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes exactly one JSON value and advances the reader past it, so the
        // buffered copy can be deserialized twice; the using disposes the document when Read
        // returns.
        using var jsonDocument = JsonDocument.ParseValue(ref reader);
        var root = jsonDocument.RootElement;
        if (root.ValueKind == JsonValueKind.Null)
            return null;

        // The first pass reads only the simple model's properties; its Type decides which class to
        // build. For Simple, this object is validated and returned as it is.
        var simpleDataViewModel = JsonSerializer.Deserialize<SimpleIncrementSettingsViewModel>(root.Clone(), options);
        switch (simpleDataViewModel!.Type)
        {
            case IncrementalTransferMode.Simple:
                new SimpleIncrementSettingsValidator().ValidateAndThrow(simpleDataViewModel);
                return simpleDataViewModel;
            case IncrementalTransferMode.ByField:
                var incrementalSettingsWithFieldValidator = new IncrementalSettingsWithFieldValidator();
                var incrementSettingsWithField            = JsonSerializer.Deserialize<IncrementSettingsWithFieldViewModel>(root.Clone(), options);
                incrementalSettingsWithFieldValidator.ValidateAndThrow(incrementSettingsWithField);
                return incrementSettingsWithField;
            case IncrementalTransferMode.ByFieldAndOffset:
                var incrementalSettingsWithFieldAndOffsetValidator = new IncrementalSettingsWithFieldAndOffsetValidator();
                var incrementSettingsWithFieldAndOffset            = JsonSerializer.Deserialize<IncrementSettingsWithFieldAndOffsetViewModel>(root.Clone(), options);
                incrementalSettingsWithFieldAndOffsetValidator.ValidateAndThrow(incrementSettingsWithFieldAndOffset);
                return incrementSettingsWithFieldAndOffset;
        }

        // A Type value outside the three handled cases, such as an undefined numeric enum value,
        // ends here.
        throw new ArgumentOutOfRangeException();
    }
}
