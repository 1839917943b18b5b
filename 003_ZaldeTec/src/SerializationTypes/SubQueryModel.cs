using System.Collections.Generic;

using ZaldeTec.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;

namespace ZaldeTec.SerializationTypes;

/// <summary>
/// Sub-query with its alias; DataConfigs starts empty rather than null.
/// </summary>
public sealed class SubQueryModel
{
    /// <summary>
    /// Псевдоним
    /// </summary>
    public string Alias { get; set; }

    /// <summary>
    /// Данные запроса
    /// </summary>
    public QueryBuilder Query { get; set; }

    /// <summary>
    /// запрашиваемый ресурс
    /// </summary>
    public Dictionary<string, DataConfig> DataConfigs { get; set; } = new();
}
