/*
 * Readiness state written to JSON as member names, not numbers; None is zero.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Enums.AppModels
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ModelState
    {
        None = 0,
        NotReady = 1,
        Ready = 2
    }
}
