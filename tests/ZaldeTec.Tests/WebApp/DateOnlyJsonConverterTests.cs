using System.Text.Json;
using Xunit;
using ZaldeTec.Core.JsonConverters;

namespace ZaldeTec.Tests.WebApp;

public class DateOnlyJsonConverterTests
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new DateOnlyJsonConverter() } };

    [Fact]
    public void A_date_travels_as_year_month_day()
    {
        var json = JsonSerializer.Serialize(new DateOnly(2024, 7, 31), Options);

        Assert.Equal("\"2024-07-31\"", json);
        Assert.Equal(new DateOnly(2024, 7, 31), JsonSerializer.Deserialize<DateOnly>(json, Options));
    }

    [Fact]
    public void A_date_in_another_form_is_refused()
    {
        Assert.Throws<FormatException>(() => JsonSerializer.Deserialize<DateOnly>("\"31.07.2024\"", Options));
    }
}
