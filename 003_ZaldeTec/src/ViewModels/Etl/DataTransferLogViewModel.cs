/*
 * Carries one data transfer log entry for JSON output: ActionType is written as its enum member
 * name, and Message appears under the key "log".
 */
using System.Text.Json.Serialization;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.ViewModels.Etl;

public sealed class DataTransferLogViewModel
{
    public DateTime TimeStamp { get; set; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ZaldeTec.Models.Enums.ActionTypeDataTransfer ActionType { get; set; }

    [JsonPropertyName("user")]
    public string User { get; set; }

    [JsonPropertyName("log")]
    public string Message { get; set; }
}
