/*
 * Request payload for checking transformations on one column: data source and dataset ids, query
 * string, column name and alias, and the transformation list.
 */
using System.Text.Json.Serialization;
using ZaldeTec.ViewModels.DataSet;

namespace ZaldeTec.ViewModels.Etl;

public sealed record TransformationCheckViewModel
{
        [JsonPropertyName("datasource_id")]
        public int DataSourceId { get; set; }

        /// <summary>
        /// This key is camelCase, unlike the snake_case keys around it.
        /// </summary>
        [JsonPropertyName("dataSetId")]
        public int DataSetId { get; set; }

        [JsonPropertyName("query_string")]
        public string QueryString { get; set; }

        /// <summary>
        /// Starts empty, so a body without this key gives an empty list instead of null.
        /// </summary>
        [JsonPropertyName("transformations")]
        public List<DataSetTransformationViewModel> Transformations { get; set; } = [];

        [JsonPropertyName("column_name")]
        public string ColumnName { get; set; }

        [JsonPropertyName("column_alias")]
        public string ColumnAlias { get; set; }
}
