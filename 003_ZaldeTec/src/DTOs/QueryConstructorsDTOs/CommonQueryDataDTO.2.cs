using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.QueryConstructorsDTOs;

/// <summary>
/// DTO for query data.
/// <remarks>Record is used to apply records equality comparison.</remarks>
/// </summary>
public sealed record CommonQueryDataDTO
{
    /// <summary>
    /// The application ID.
    /// </summary>
    public int ApplicationId { get; set; }

    /// <summary>
    /// (Optional) The graph type.
    /// Should be defined when the query types are ambiguous (for instance, for <see cref="QueryType.TopLevelValuesCount"/>).
    /// </summary>
    public GraphType? GraphType { get; set; }

    /// <summary>
    /// The dictionary of data configs with keys as axes IDs.
    /// </summary>
    public required Dictionary<string, DataConfig> DataConfigs { get; set; }

    /// <summary>
    /// The additional options for <see cref="DataConfigs"/>.
    /// </summary>
    public required DataConfigAdditional DataConfigAdditional { get; set; }

    /// <summary>
    /// (Optional) The additional dashboard item view options.
    /// </summary>
    public DashboardItemViewOptionsViewModel? Options { get; set; }

    /// <summary>
    /// (Optional) The rows limit.
    /// </summary>
    public int? Limit { get; set; }

    /// <summary>
    /// (Optional) The CTE query alias (required when building a query with <see cref="UseCTE"/> equals to true).
    /// </summary>
    public string? CteAlias { get; set; }

    /// <summary>
    /// (Optional) The query constructor options.
    /// </summary>
    public QueryConstructorOptionsDTO? QueryConstructorOptions { get; set; }

    /// <summary>
    /// (Optional) Column names.
    /// </summary>
    public IEnumerable<string>? ColumnNames { get; set; }

    /// <summary>
    /// (Optional) The <see cref="CancellationToken"/>.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }
}
