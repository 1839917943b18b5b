/*
 * Carries the inputs for a totals graph handler: query limit, trace logger, the keyed data configs
 * and their flattened form, the additional config, view options, application and data source ids
 * and an export flag. The constructor and `Deconstruct` list the same nine values in the same
 * order, so `var (limit, logger, …) = dto` unpacks them positionally in the order the constructor
 * takes them. Properties are init-only, so a copy with one value changed is made with a `with`
 * expression rather than by assignment.
 */
using ZaldeTec.Audit;
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Formulas;
using ZaldeTec.Resources;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.GraphResults;
using System;

namespace ZaldeTec.GraphTypeHandlers;

public record GraphTypeHandlerTotalsDto
{
    public int? QueryLimit { get; init; }
    public ITraceEventsLogger<TraceEventsLog> TraceEventsLogger { get; init; }
    public Dictionary<string, DataConfig> DataConfigs { get; init; }
    public DataConfigAdditional? DataConfigAdditional { get; init; }
    public ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel? ViewOptions { get; init; }
    public Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem>? FlatDataConfigs { get; init; }
    public int ApplicationId { get; init; }
    public int DataSourceId { get; init; }
    public bool IsExportMode { get; init; } 
    /// <summary>
    /// Each parameter shares its property's name, so `this.` is required on every assignment;
    /// without it the parameter would be assigned to itself and the property left at its default.
    /// </summary>
    public GraphTypeHandlerTotalsDto(
        int? QueryLimit, 
        ITraceEventsLogger<TraceEventsLog> TraceEventsLogger,
        Dictionary<string, DataConfig> DataConfigs,
        DataConfigAdditional? DataConfigAdditional,
        ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel? ViewOptions,
        Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem> FlatDataConfigs,
        int ApplicationId,
        int DataSourceId,
        bool IsExportMode
        )
    {
        this.QueryLimit = QueryLimit;
        this.TraceEventsLogger = TraceEventsLogger;
        this.DataConfigs = DataConfigs;
        this.DataConfigAdditional = DataConfigAdditional;
        this.ViewOptions = ViewOptions;
        this.FlatDataConfigs = FlatDataConfigs;
        this.ApplicationId = ApplicationId;
        this.DataSourceId = DataSourceId;
        this.IsExportMode = IsExportMode;
    }
    /// <summary>
    /// Must keep exactly the constructor's parameter order; reordering either one silently swaps
    /// values for callers using positional deconstruction.
    /// </summary>
    public void Deconstruct(
        out int? QueryLimit,
        out ITraceEventsLogger<TraceEventsLog> TraceEventsLogger,
        out Dictionary<string, DataConfig> DataConfigs,
        out DataConfigAdditional? DataConfigAdditional,
        out ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel? ViewOptions,
        out Dictionary<string, Core.SerializationTypes.DashboardItem.DataConfigItem>? FlatDataConfigs,
        out int ApplicationId,
        out int DataSourceId,
        out bool IsExportMode
        )
    {
        QueryLimit = this.QueryLimit;
        TraceEventsLogger = this.TraceEventsLogger;
        DataConfigs = this.DataConfigs;
        DataConfigAdditional = this.DataConfigAdditional;
        ViewOptions = this.ViewOptions;
        FlatDataConfigs = this.FlatDataConfigs;
        ApplicationId = this.ApplicationId;
        DataSourceId = this.DataSourceId;
        IsExportMode = this.IsExportMode;
    }
}
