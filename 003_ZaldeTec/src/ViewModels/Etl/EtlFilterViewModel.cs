/*
 * Holds filter values and a query string; Count is kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.ViewModels.Etl;

public sealed class EtlFilterViewModel
{
    public string[] Data { get; set; }

    public string QueryString { get; set; }

    [JsonIgnore]
    public int Count { get; set; }
}
