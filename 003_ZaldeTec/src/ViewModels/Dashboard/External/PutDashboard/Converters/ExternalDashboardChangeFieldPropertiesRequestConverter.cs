/*
 * Reads field properties polymorphically by inspecting the JSON, and writes them by runtime type.
 * An object holding a formula property becomes a measure-formula request. Any other object becomes
 * a dimension request, which is validated before it is returned; a failure surfaces as a
 * ValidationException that carries the raw JSON.
 */
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels;
using ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Validators;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.Converters;

public sealed class ExternalDashboardChangeFieldPropertiesRequestConverter : JsonConverter<ExternalDashboardChangeFieldPropertiesRequest>
{
    public override ExternalDashboardChangeFieldPropertiesRequest? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using JsonDocument json = JsonDocument.ParseValue(ref reader);
        // Only the presence of formula is tested, not its value, so even "formula": null selects
        // the measure-formula type.
        if (json.RootElement.TryGetProperty("formula", out _))
        {
            // The measure-formula branch returns without running any validator.
            return JsonSerializer.Deserialize<ExternalDashboardChangeMeasureFormulaPropertiesRequest>(json.RootElement, options);
        }

        // Deserializing to the concrete type doesn't come back to this converter, because
        // JsonConverter<T> matches only its own base type.
        ExternalDashboardChangeDimensionPropertiesRequest? propertiesRequest = JsonSerializer.Deserialize<ExternalDashboardChangeDimensionPropertiesRequest>(json.RootElement, options);
        ExternalDashboardChangeDimensionPropertiesRequestValidator validator = new();
        ExternalDashboardChangeConverterValidation.ThrowIfInvalid(validator.Validate(propertiesRequest), json.RootElement);

        return propertiesRequest;
    }

    public override void Write(Utf8JsonWriter writer, ExternalDashboardChangeFieldPropertiesRequest value, JsonSerializerOptions options)
    {
        // Each known subtype is serialized as its concrete type, and any other subtype throws
        // NotSupportedException.
        if (value is ExternalDashboardChangeMeasureFormulaPropertiesRequest measureFormula)
        {
            JsonSerializer.Serialize(writer, measureFormula, options);
            return;
        }

        if (value is ExternalDashboardChangeDimensionPropertiesRequest properties)
        {
            JsonSerializer.Serialize(writer, properties, options);
            return;
        }

        throw new NotSupportedException($"Тип свойств элемента данных {value.GetType().FullName} не поддерживается.");
    }
}
