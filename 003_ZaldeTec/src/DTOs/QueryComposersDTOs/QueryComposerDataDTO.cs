/*
 * Bundles what a query composer needs into one object: the database context, query, formula and
 * dashboard services, the application id, data configurations, and optional view, filter, column,
 * graph and tracing settings. Callers build it with an object initializer, where every required
 * member must be set or the code does not compile; the rest default to null, false or
 * CancellationToken.None.
 */
#nullable enable
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DatabaseFormulaHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.QueryComposersDTOs;

public sealed record QueryComposerDataDTO
{
    public required ZaldeTecDatabaseContext DatabaseContext { get; set; }
    public required IApplicationDataContainer ApplicationDataContainer { get; set; }
    public required IDatabaseQueryHandler DatabaseQueryHandler { get; set; }
    public required IDashboardQueryService DashboardQueryService { get; set; }
    public required IDatabaseFormulaHandler DatabaseFormulaHandler { get; set; }
    public required IFormulaExpressionsService FormulaExpressionsService { get; set; }
    public required IFormulaFieldsService FormulaFieldsService { get; set; }
    public required int ApplicationId { get; set; }
    /// <summary>
    /// Keyed by string; the property holds the caller's dictionary itself, so changes made through
    /// it are seen by everyone holding the same instance.
    /// </summary>
    public required Dictionary<string, DataConfig> DataConfigs { get; set; }
    public required DataConfigAdditional DataConfigAdditional { get; set; }
    public DashboardItemViewOptionsViewModel? Options { get; set; }
    public FilterBySqlCode? FilterBySqlCode { get; set; }
    public IEnumerable<string>? ColumnNames { get; set; }
    public GraphType? GraphType { get; set; }
    public string? AddToSelectArguments { get; set; }
    public bool TotalPart { get; set; }
    public string? SubQueriesPostfix { get; set; }
    public ITraceEventsLogger<TraceEventsLog>? TraceEventsLogger { get; set; }
    public CancellationToken CancellationToken { get; set; }
}
