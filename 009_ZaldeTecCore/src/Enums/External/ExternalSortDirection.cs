using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Enums.External
{
    /// <summary>
    /// The converter writes names such as "ASC" rather than numbers, so renaming a member changes
    /// the JSON. The sign gives the direction and magnitude 2 means nulls last: DESC is -1 and
    /// DESC_NULLS_LAST is -2.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ExternalSortDirection
    {
        /// <summary>
        /// Без порядка
        /// </summary>
        [Description("Без порядка")]
        None = 0,
        /// <summary>
        /// По возрастанию
        /// </summary>
        [Description("По возрастанию")]
        ASC = 1,
        /// <summary>
        /// По убыванию
        /// </summary>
        [Description("По убыванию")]
        DESC = -1,
        /// <summary>
        /// По возрастанию, null значения в конце
        /// </summary>
        [Description("По возрастанию, null значения в конце")]
        ASC_NULLS_LAST = 2,
        /// <summary>
        /// По убыванию, null значения в конце
        /// </summary>
        [Description("По убыванию, null значения в конце")]
        DESC_NULLS_LAST = -2
    }


}
