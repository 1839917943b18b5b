using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels
{
    /// <summary>
    /// Модель с данными запроса на создание трансформации.
    /// </summary>
    /// <param name="TransformationType">Тип трансформации.</param>
    /// <param name="SortOrder">Порядок сортировки.</param>
    /// <param name="HasError">Наличие ошибки в процессе выполнения трансформации.</param>
    /// <param name="TransformationParams">Параметры трансформации.</param>
    public sealed record ExternalAdminDataSetCreateTransformationRequest
    {
        /// <summary>
        /// Null means no transformation type. When it is set, the member name is used.
        /// </summary>
        [JsonPropertyName("transformType")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalDataSetTransformationType? TransformationType { get; init; }

        /// <summary>
        /// A missing key reads as 0, and the validator rejects 0, so the sort order has to be sent
        /// and nonzero.
        /// </summary>
        [JsonPropertyName("sortOrder")]
        public int SortOrder { get; init; }

        [JsonPropertyName("hasError")]
        public bool HasError { get; init; }

        [JsonPropertyName("transformation")]
        public ExternalAdminDataSetCreateTransformParametersRequest TransformationParams { get; init; }
    }
}
