using System.Collections.Generic;
using System.Threading;
using ZaldeTec.Core.Configuration;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.QueryConstruction;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.DTOs.QueryConstructorsDTOs;

/// <summary>
/// DTO for query constructor data.
/// <remarks>Removed the <c>record</c> keyword to prevent incorrect equality comparisons involving the expression containers.</remarks>
/// </summary>
public sealed class QueryConstructorDataDTO
{
    /// <summary>
    /// The database context.
    /// </summary>
    public required ZaldeTecDatabaseContext DatabaseContext { get; set; }

    /// <summary>
    /// The database handler.
    /// </summary>
    public required AbstractDatabaseHandler DatabaseHandler { get; set; }

    /// <summary>
    /// The application ID.
    /// </summary>
    public int ApplicationId { get; set; }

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
    /// (Optional) The graph type.
    /// Should be defined when the query types are ambiguous (for instance, for <see cref="QueryType.TopLevelValuesCount"/>).
    /// </summary>
    public GraphType? GraphType { get; set; }

    /// <summary>
    /// (Optional) The <see cref="CancellationToken"/>.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// (Optional) The CTE query alias (required when building a query with <see cref="UseCTE"/> equals to true).
    /// </summary>
    public string? CteAlias { get; set; }

    /// <summary>
    /// The application data container instance.
    /// </summary>
    public required IApplicationDataContainer ApplicationDataContainer { get; set; }

    /// <summary>
    /// The <see cref="DataWarehouseSettings"/> instance.
    /// </summary>
    public required DataWarehouseSettings DataWarehouseSettings { get; set; }

    /// <summary>
    /// (Optional) The query constructor options.
    /// </summary>
    public QueryConstructorOptionsDTO? QueryConstructorOptions { get; set; }

    /// <summary>
    /// The builder of CLickhouse-based data warehouse expressions.
    /// </summary>
    public required SqlExpressionBuilder ExpressionBuilder { get; set; }
}

/// <summary>
/// Options shared by CommonQueryDataDTO and QueryConstructorDataDTO. It is a record so that
/// CommonQueryDataDTO, also a record, compares it by its two property values rather than by
/// reference; two separately built option sets with equal values then count as equal. The
/// comparison of FilterBySqlCode depends on that type's own equality. A null options object on the
/// carrying DTO means neither setting is supplied. DisableGroupingInDimensionQuery defaults to
/// false, so the grouping conditions stay on unless a caller sets it.
/// </summary>
public sealed record QueryConstructorOptionsDTO
{
    /// <summary>
    /// Prioritized SQL code for filtering purposes.
    /// The value may contain neither subqueries nor aggregate functions.
    /// </summary>
    public FilterBySqlCode? FilterBySqlCode { get; set; }

    /// <summary>
    /// Indicates whether to disable the peculiar grouping conditions inside the generated dimension or values query.
    /// The value has been applied to the usage of monthly groups.
    /// </summary>
    public bool DisableGroupingInDimensionQuery { get; set; }
}
