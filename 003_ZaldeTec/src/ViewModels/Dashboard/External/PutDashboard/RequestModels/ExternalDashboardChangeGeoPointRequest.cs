/*
 * Carries the point form type and color for a geo change request; the type travels as its enum
 * name.
 */
using System.Text.Json.Serialization;

using ZaldeTec.Core.Enums.External;


namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeGeoPointRequest
    {
        /// <summary>
        /// Reads and writes the enum member's name, not its number.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalPointFormType Type { get; init; }
        public string Color { get; init; }
    }
}
