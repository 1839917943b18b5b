/*
 * Holds a column count and a row count, serialized as columns and rows.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Dashboard.Item;

public sealed class DrillLevel
{
   [JsonPropertyName("columns")]
   public int Columns { get; set; }

   [JsonPropertyName("rows")]
   public int Rows { get; set; }
}
