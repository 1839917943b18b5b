/*
 * Pairs a required schema type with a list of typed config items, and keeps that list from ever
 * being null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.Dashboard.External.PutDashboard.RequestModels
{
    public sealed record ExternalDashboardChangeDataConfigRequest
    {
        private List<ExternalDashboardChangeTypedDataConfigItemRequest> _data = new List<ExternalDashboardChangeTypedDataConfigItemRequest>();

        /// <summary>
        /// The enum is read and written as its name. Because the property is required, JSON without
        /// "type" fails to deserialize.
        /// </summary>
        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public required ExternalGraphDataConfigSchemaType Type { get; init; }

        [JsonPropertyName("data")]
        public List<ExternalDashboardChangeTypedDataConfigItemRequest> Data
        {
            get { return _data; }
            // Null, including an explicit JSON null, becomes an empty list.
            init { _data = value ?? new List<ExternalDashboardChangeTypedDataConfigItemRequest>(); }
        }
    }
}
