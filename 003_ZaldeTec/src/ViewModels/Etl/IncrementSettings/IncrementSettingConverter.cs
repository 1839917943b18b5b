/*
 * Converts increment settings to and from JSON by their mode. Write looks at Type and serializes
 * the value as its concrete class, writing null for a null value. Read buffers the JSON value and
 * deserializes it once into the base class to learn the mode. It then deserializes the same
 * element into the matching concrete class and runs that mode's FluentValidation validator, which
 * throws when a rule fails. An unknown mode throws ArgumentOutOfRangeException in both directions.
 */
#nullable enable
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public sealed class IncrementSettingConverter : JsonConverter<IIncrementSettingsViewModel>
{
    /// <summary>
    /// True sends JSON null and null values through Read and Write, which handle null themselves.
    /// </summary>
    public override bool HandleNull => true;

    public override void Write(Utf8JsonWriter writer, IIncrementSettingsViewModel? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        switch (value.Type)
        {
            case IncrementalTransferMode.Simple:
                // Serializing as the concrete class keeps this converter, which targets only the
                // interface, from being called again.
                JsonSerializer.Serialize(writer, value as SimpleIncrementSettingsViewModel, options);
                break;
            case IncrementalTransferMode.ByField:
                JsonSerializer.Serialize(writer, value as IncrementSettingsWithFieldViewModel, options);
                break;
            case IncrementalTransferMode.ByFieldAndOffset:
                JsonSerializer.Serialize(writer, value as IncrementSettingsWithFieldAndOffsetViewModel, options);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(value.Type), value.Type,
                    "Unknown incremental transfer mode");
        }
    }


    public override IIncrementSettingsViewModel? Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole value, leaving the reader past it as a converter must.
        using var doc = JsonDocument.ParseValue(ref reader);

        if (doc.RootElement.ValueKind == JsonValueKind.Null)
            return null;

        var root = doc.RootElement.Clone();
        // Only Type is mapped on the base class, so this pass just reads the mode.
        var type = JsonSerializer.Deserialize<SimpleIncrementSettingsViewModel>(root, options)!;
        switch (type.Type)
        {
            case IncrementalTransferMode.Simple:
                new SimpleIncrementSettingsValidator().ValidateAndThrow(type);
                return type;
            case IncrementalTransferMode.ByField:
            {
                var validator = new IncrementalSettingsWithFieldValidator();
                var model = JsonSerializer.Deserialize<IncrementSettingsWithFieldViewModel>(root, options)!;
                validator.ValidateAndThrow(model);
                return model;
            }
            case IncrementalTransferMode.ByFieldAndOffset:
            {
                var validator = new IncrementalSettingsWithFieldAndOffsetValidator();
                var model = JsonSerializer.Deserialize<IncrementSettingsWithFieldAndOffsetViewModel>(root, options)!;
                validator.ValidateAndThrow(model);
                return model;
            }
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
