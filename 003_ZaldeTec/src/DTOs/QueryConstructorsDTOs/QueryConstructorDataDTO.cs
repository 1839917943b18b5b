/*
 * Carries the request inputs together with the database context, handlers, query service, settings
 * and SQL expression builder that a query constructor receives. Every service member is required.
 * Only the view options, limit, graph type, alias, constructor options and token may be left out.
 * Being a class, not a record, two instances compare by reference.
 */
using ZaldeTec.Core.Configuration;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.ExpressionBuilder;
using ZaldeTec.DatabaseQueryHandlers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;

namespace ZaldeTec.DTOs.QueryConstructorsDTOs;

public sealed class QueryConstructorDataDTO
{
	public required ZaldeTecDatabaseContext    DatabaseContext         { get; init; }
	public required AbstractDatabaseHandler DatabaseHandler         { get; init; }
	public required IDatabaseQueryHandler   DatabaseQueryHandler    { get; init; }
	public required IDashboardQueryService  DashboardQueryService   { get; init; }
	/// <summary>
	/// ApplicationId must be set here, while the common record lets it default to 0.
	/// </summary>
	public required int                     ApplicationId           { get; init; }
	public required Dictionary<string, DataConfig> DataConfigs      { get; init; }
	public required DataConfigAdditional    DataConfigAdditional    { get; init; }
	public required IApplicationDataContainer   ApplicationDataContainer { get; init; }
	public required DataWarehouseSettings       DataWarehouseSettings    { get; init; }
	public required FeatureFlagsSettings        FeatureFlagsSettings     { get; init; }
	public required SqlExpressionBuilder        ExpressionBuilder        { get; init; }

	/// <summary>
	/// Optional members left unset stay null. An unset CancellationToken is CancellationToken.None,
	/// which never signals cancellation.
	/// </summary>
	public DashboardItemViewOptionsViewModel? Options { get; init; }
	public int? Limit { get; init; }
	public GraphType? GraphType { get; init; }
	public string? CteAlias { get; init; }
	public QueryConstructorOptionsDTO? QueryConstructorOptions { get; init; }
	public CancellationToken CancellationToken { get; init; }
}
