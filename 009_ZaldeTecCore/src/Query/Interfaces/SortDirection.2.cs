using System.ComponentModel;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.Query.Interfaces
{
    /// <summary>
    /// Serialized by name, not by number; renaming a member changes the JSON.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum SortDirection
    {
        /// <summary>
        /// результат не отсортирован
        /// </summary>
        [Description("Без порядка")] None = 0,

        /// <summary>
        /// результат отсортирован по ASC
        /// </summary>
        [Description("По возрастанию")] ASC = 1,

        /// <summary>
        /// результат отсортирован по DESC
        /// </summary>
        [Description("По убыванию")] DESC = -1,

        /// <summary>
        /// результат отсортирован по ASC, null значения в конце
        /// </summary>
        [Description("По возрастанию, null значения в конце")] ASC_NULLS_LAST = 2,

        /// <summary>
        /// результат отсортирован по DESC, null значения в конце
        /// </summary>
        [Description("По убыванию, null значения в конце")] DESC_NULLS_LAST = -2,
    }
}
