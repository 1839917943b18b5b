/*
 * Holds a conditional display formula. Its Source property is read from and written to JSON under
 * the name "formula" instead of "Source".
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Text;
global using System.Text.Json;
global using System.Text.Json.Serialization;
global using ZaldeTec.Core.Enums.DataConfigsAdditional;
global using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;

public sealed class ConditionalDisplayViewModel
{
    [property: JsonPropertyName("formula")]
    public string Source { get; set; }
}
