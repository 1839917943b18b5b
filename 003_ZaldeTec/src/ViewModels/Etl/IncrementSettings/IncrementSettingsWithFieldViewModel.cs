/*
 * Settings for the ByField mode: the inherited mode plus the ID of the field, written as fieldId
 * in JSON.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Etl.IncrementSettings.Interfaces;

namespace ZaldeTec.ViewModels.Etl.IncrementSettings;

public class IncrementSettingsWithFieldViewModel : SimpleIncrementSettingsViewModel,
    IIncrementSettingsViewModelWithField
{
    [JsonPropertyName("fieldId")]
    public int FieldId { get; set; }
}
