using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels
{
    /// <summary>
    /// Модель с данными запроса на создание поля. 
    /// </summary>
    /// <param name="DataType">Тип данных.</param>
    /// <param name="ColumnName">Имя столбца.</param>
    /// <param name="ColumnAlias">Алиас столбца.</param>
    /// <param name="FieldType">Тип поля.</param>
    public sealed record ExternalAdminDataSetCreateFieldRequest
    {
        /// <summary>
        /// No string enum converter here, unlike the filter request, so this value is read as the
        /// enum's number unless the serializer options add a converter.
        /// </summary>
        [JsonPropertyName("dataType")]
        public ExternalDataSetFieldDataType DataType { get; init; }

        /// <summary>
        /// The JSON key is "column", not "columnName".
        /// </summary>
        [JsonPropertyName("column")]
        public string ColumnName { get; init; }

        [JsonPropertyName("alias")]
        public string ColumnAlias { get; init; }

        [JsonPropertyName("fieldType")]
        public ExternalDataSetFieldType FieldType { get; init; }
    }
}
