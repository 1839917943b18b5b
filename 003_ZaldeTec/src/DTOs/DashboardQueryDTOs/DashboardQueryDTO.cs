using System.Threading;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.DashboardQueryDTOs;

/// <summary>
/// Required members must be set in the object initializer; the others default to null or false.
/// </summary>
public sealed record DashboardQueryDTO
{
    public required int ApplicationId { get; init; }

    public required DataSourceType DataSourceType { get; init; }

    /// <summary>
    /// Record equality compares this dictionary by reference, so two requests with the same entries
    /// in separate dictionaries are not equal.
    /// </summary>
    public required Dictionary<string, DataConfig> DataConfigs { get; init; }

    public required DataConfigAdditional DataConfigAdditional { get; init; }

    public Dictionary<string, DataConfigItem>? FlatDataConfigs { get; init; }

    public DashboardItemViewOptionsViewModel? Options { get; init; }

    public int? Limit { get; init; }

    public IEnumerable<string>? ColumnNames { get; init; }

    public GraphType? GraphType { get; init; }

    /// <summary>
    /// Gets or initializes an additional string that should be appended to <c>SELECT</c> expression in the resulting SQL query.
    /// </summary>
    public string? AddToSelectArguments { get; init; }

    /// <summary>
    /// Gets or initializes a value indicating whether it is a total part of a <c>UNION</c> query.
    /// </summary>
    public bool TotalPart { get; init; }

    public string? SubQueriesPostfix { get; init; }

    /// <summary>
    /// When left unset, this is the default token, which is never canceled.
    /// </summary>
    public CancellationToken CancellationToken { get; init; }
}
