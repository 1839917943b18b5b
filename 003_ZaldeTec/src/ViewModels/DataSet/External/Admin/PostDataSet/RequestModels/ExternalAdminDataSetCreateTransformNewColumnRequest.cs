using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels
{
    /// <summary>
    /// Модель с данными запроса на создание нового столбца.
    /// </summary>
    /// <param name="NewName">Новое имя столбца.</param>
    /// <param name="ColumnName">Имя старого столбца.</param>
    /// <param name="AggregateFunction">Тип применяемой функции.</param>
    public sealed record ExternalAdminDataSetCreateTransformNewColumnRequest
    {
        /// <summary>
        /// A null new name is left out of the written JSON.
        /// </summary>
        [JsonPropertyName("new_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string NewName { get; init; }
        
        /// <summary>
        /// A null source column name is left out of the written JSON.
        /// </summary>
        [JsonPropertyName("column_name")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnName { get; init; }
        
        /// <summary>
        /// The function is left out of the JSON when it equals the enum's zero value, so that
        /// member is never written explicitly.
        /// </summary>
        [JsonPropertyName("func")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public ExternalFunctionType AggregateFunction { get; init; }
    }
}
