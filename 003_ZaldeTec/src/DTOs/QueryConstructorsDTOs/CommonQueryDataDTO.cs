/*
 * Holds one dashboard query request's inputs in an immutable record, including data configs, graph
 * type, row limit, CTE alias, column names and a cancellation token.
 */
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.QueryConstructorsDTOs;

public sealed record CommonQueryDataDTO
{
	public int ApplicationId { get; init; }
	public GraphType? GraphType { get; init; }
	/// <summary>
	/// An object initializer that omits DataConfigs or DataConfigAdditional does not compile; every
	/// other member may stay null or default.
	/// </summary>
	public required Dictionary<string, DataConfig> DataConfigs { get; init; }
	public required DataConfigAdditional DataConfigAdditional { get; init; }
	public DashboardItemViewOptionsViewModel? Options { get; init; }
	public int? Limit { get; init; }
	public string? CteAlias { get; init; }
	public QueryConstructorOptionsDTO? QueryConstructorOptions { get; init; }
	public IEnumerable<string>? ColumnNames { get; init; }
	public CancellationToken CancellationToken { get; init; }
}
