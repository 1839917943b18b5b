using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using ZaldeTec.Core.Enums.External;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet.RequestModels
{
    /// <summary>
    /// Модель с данными запроса на создание фильтра.
    /// </summary>
    /// <param name="ColumnAlias">Псевдоним столбца, по которому применяется фильтр.</param>
    /// <param name="ColumnName">Наименование столбца, по которому применяется фильтр.</param>
    /// <param name="FilterType">Тип фильтра.</param>
    /// <param name="Values">Значения фильтра.</param>
    /// <param name="Join">Тип объединения фильтров.</param>
    /// <param name="ColumnType">Тип данных столбца.
    /// 0 - структурный столбец.
    /// 1 - вычисляемый столбец.</param>
    public sealed record ExternalAdminDataSetCreateTransformFilterRequest
    {
        /// <summary>
        /// The alias is left out of the written JSON when it is null.
        /// </summary>
        [JsonPropertyName("column_alias")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ColumnAlias { get; init; }
        
        /// <summary>
        /// The filter validator checks this name for forbidden characters.
        /// </summary>
        [Required]
        [JsonPropertyName("column_name")]
        public string ColumnName { get; init; }
        
        /// <summary>
        /// The enum is sent and read as its member name, not its number.
        /// </summary>
        [Required]
        [JsonPropertyName("filter_type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalFilterType FilterType { get; init; }
        
        [JsonPropertyName("values")]
        public List<string> Values { get; init; }
        
        /// <summary>
        /// Null means no join type is given. When it is set, the member name is used.
        /// </summary>
        [JsonPropertyName("join")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public ExternalJoinType? Join { get; init; }
        
        /// <summary>
        /// The column type is a plain number: 0 is a structural column and 1 is a computed column.
        /// A missing key reads as 0.
        /// </summary>
        [JsonPropertyName("column_type")]
        public int ColumnType { get; init; }
    }
}
