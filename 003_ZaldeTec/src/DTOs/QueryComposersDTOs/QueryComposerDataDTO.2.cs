using System.Collections.Generic;
using System.Threading;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.QueryComposersDTOs;

/// <summary>
/// DTO for query data.
/// <remarks>Record is used to apply records equality comparison.</remarks>
/// </summary>
public sealed record QueryComposerDataDTO
{
    /// <summary>
    /// The database context.
    /// </summary>
    public ZaldeTecDatabaseContext DatabaseContext { get; set; }

    /// <summary>
    /// The database handler.
    /// </summary>
    public AbstractDatabaseHandler DatabaseHandler { get; set; }

    /// <summary>
    /// The application ID.
    /// </summary>
    public int ApplicationId { get; set; }

    /// <summary>
    /// The dictionary of data configs with keys as axes IDs.
    /// </summary>
    public Dictionary<string, DataConfig> DataConfigs { get; set; }

    /// <summary>
    /// The additional options for <see cref="DataConfigs"/>.
    /// </summary>
    public DataConfigAdditional DataConfigAdditional { get; set; }

    /// <summary>
    /// (Optional) The additional dashboard item view options.
    /// </summary>
    public DashboardItemViewOptionsViewModel? Options { get; set; }

    /// <summary>
    /// (Optional) The SQL code for filtering purposes.
    /// </summary>
    public FilterBySqlCode? FilterBySqlCode { get; set; }

    /// <summary>
    /// (Optional) Column names.
    /// </summary>
    public IEnumerable<string>? ColumnNames { get; set; }

    /// <summary>
    /// (Optional) The graph type.
    /// Should be defined when the query types are ambiguous (for instance, for <see cref="QueryType.TopLevelValuesCount"/>).
    /// </summary>
    public GraphType? GraphType { get; set; }

    /// <summary>
    /// (Optional) Additional select statement for the top-level query.
    /// </summary>
    public string? AddToSelectArguments { get; set; }

    /// <summary>
    /// Whether generated query stores the definite part.
    /// </summary>
    public bool TotalPart { get; set; }

    /// <summary>
    /// (Optional) Additional SQL code for subqueries.
    /// </summary>
    public string? SubQueriesPostfix { get; set; }

    /// <summary>
    /// (Optional) The trace events logger.
    /// </summary>
    public ITraceEventsLogger<TraceEventsLog>? TraceEventsLogger { get; set; }

    /// <summary>
    /// (Optional) The <see cref="CancellationToken"/>.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// The application data container.
    /// </summary>
    public required IApplicationDataContainer ApplicationDataContainer { get; set; }
}
