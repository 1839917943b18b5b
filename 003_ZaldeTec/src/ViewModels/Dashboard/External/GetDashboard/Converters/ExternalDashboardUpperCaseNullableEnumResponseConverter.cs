/*
 * Keeps the base class's Read and writes names upper-cased, so Bar becomes "BAR" and no value
 * becomes JSON null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.External.GetDashboard.Converters;

public sealed class ExternalDashboardUpperCaseNullableEnumResponseConverter<TEnum> :
    ExternalDashboardNullableEnumResponseConverter<TEnum>
    where TEnum : struct, System.Enum
{
    public override void Write(Utf8JsonWriter writer, TEnum? value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value?.ToString().ToUpperInvariant());
    }
}
