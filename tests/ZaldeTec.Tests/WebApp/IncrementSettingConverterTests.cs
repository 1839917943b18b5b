/*
 * Deserializes increment settings through System.Text.Json with only this converter registered. A
 * numeric "type" picks the concrete settings class; field settings that lack their field fail
 * while being read.
 */
using System.Text.Json;
using FluentValidation;
using Xunit;
using ZaldeTec.ViewModels.Etl.IncrementSettings;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.Tests.WebApp;

public class IncrementSettingConverterTests
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new IncrementSettingConverter() } };

    [Fact]
    public void ReadsTheSettingsKindTheTypeNames()
    {
        var settings = JsonSerializer.Deserialize<IIncrementSettingsViewModel>("{\"type\":2,\"fieldId\":7}", Options);

        Assert.Equal(7, Assert.IsType<IncrementSettingsWithFieldViewModel>(settings).FieldId);
    }

    [Fact]
    public void RefusesFieldSettingsWithoutTheField()
    {
        // The ValidationException comes out of Deserialize itself, so the converter validates
        // while it reads.
        Assert.Throws<ValidationException>(
            () => JsonSerializer.Deserialize<IIncrementSettingsViewModel>("{\"type\":2}", Options));
    }
}
