/*
 * Builds downloadable exports of dashboards: table files (Excel or CSV) from a single
 * visualization's data config, and PDFs of a dashboard item, a whole dashboard or every visible
 * dashboard of an application. The table path loads the dashboard, checks access, normalizes and
 * prunes the incoming config, attaches row-level filters, runs the query and hands the result to a
 * package creator. The PDF paths resolve the user, check access, compute an optional page height
 * from grid view settings, build a front-end URL and pass it to the PDF generator. Every public
 * entry returns an operation result rather than throwing for not-found, access or generation
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.FileContents;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Interfaces.Models;
using ZaldeTec.Core.Interfaces.Services.Exports;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.Export;
using ZaldeTec.Export;
using ZaldeTec.Export.Interfaces;
using ZaldeTec.Export.PackageCreators;
using ZaldeTec.Export.Packages;
using ZaldeTec.ExportPDF.Contents;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Repositories.Implementation.Dashboard;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.SerializationTypes.Enums;
using ZaldeTec.SerializationTypes.GraphResults;
using ZaldeTec.SerializationTypes.GraphResults.Concrete;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.Services.SectionAccess.Interfaces;
using ZaldeTec.Services.SectionAccess.OperationResults;
using ZaldeTec.Services.SectionAccess.Snapshots;
using ZaldeTec.ViewModels.Export;
using static ZaldeTec.Core.Interfaces.Generators.IPdfGenerateOptions;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Services;

public sealed class ExportService : IExportPdfService, IExportDataService<ExportDataConfigViewModelOld>
{
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IHttpContextAccessor _context;
	private readonly IPdfGenerator _pdfGenerator;
	private readonly IStringLocalizer<SharedResource> _localizerShared;
	private readonly IUsersService _usersService;
	private readonly IQueryDataService _queryDataService;
	private readonly RestrictionsService _restrictionsService;
	private readonly IJwtSecurityTokenService _tokenService;
	private readonly IDataConfigService _dataConfigService;
	private readonly IExcelPackageCreator _excelPackageCreator;
	private readonly ICsvPackageCreator _csvPackageCreator;
	private readonly IApplicationDataContainer _applicationDataContainer;
	private readonly IDashboardItemViewSettingsRepository _viewSettingsRepository;
	private readonly ISectionAccessTablesService _sectionAccessTablesService;
	private readonly IFormulasService _formulasService;
	private readonly ISectionAccessTablesFacade _sectionAccessTablesFacade;
	/// <summary>
	/// Every access check in this class goes through this facade; the PDF paths bind it to an
	/// explicit user id with WithUser, while ExportDataAsync calls it without one.
	/// </summary>
	private readonly IAccessCheckerFacade _accessCheckerFacade;
	private readonly IDataExportPreparerFactory _dataExportPreparerFactory;
	/// <summary>
	/// Read once from options at construction; MaxRows caps the page size of non-pivot table
	/// exports and is also the figure reported in the row-limit warning.
	/// </summary>
	private readonly VisualizationsExportSettings _visualizationsExportSettings;
	private readonly ILogger<ExportService> _logger;
	private readonly IMapper _mapper;
	/// <summary>
	/// Taken from the HTTP context when the service is built and may be null outside a request; the
	/// PDF methods then fill it from the caller's token and keep it for later calls on the same
	/// instance.
	/// </summary>
	private ClaimsPrincipal _user;

	public ExportService(
		ZaldeTecDatabaseContext db,
		IHttpContextAccessor context,
		IPdfGenerator pdfGenerator,
		IUsersService usersService,
		IQueryDataService queryDataService,
		IStringLocalizer<SharedResource> localizerShared,
		RestrictionsService restrictionsService,
		IJwtSecurityTokenService tokenService,
		IDataConfigService dataConfigService,
		IExcelPackageCreator excelPackageCreator,
		ICsvPackageCreator csvPackageCreator,
		IApplicationDataContainer applicationDataContainer,
		IDashboardItemViewSettingsRepository viewSettingsRepository,
		ISectionAccessTablesService sectionAccessTablesService,
		IFormulasService formulasService,
		ISectionAccessTablesFacade sectionAccessTablesFacade,
		IAccessCheckerFacade accessCheckerFacade,
		IDataExportPreparerFactory dataExportPreparerFactory,
		IOptions<VisualizationsExportSettings> visualizationsExportSettings,
		ILogger<ExportService> logger,
		IMapper mapper)
	{
		_db = db;
		_context = context;
		_pdfGenerator = pdfGenerator;
		_usersService = usersService;
		_queryDataService = queryDataService;
		_localizerShared = localizerShared;
		_restrictionsService = restrictionsService;
		_tokenService = tokenService;
		_dataConfigService = dataConfigService;
		_excelPackageCreator = excelPackageCreator;
		_csvPackageCreator = csvPackageCreator;
		_applicationDataContainer = applicationDataContainer;
		_viewSettingsRepository = viewSettingsRepository;
		_sectionAccessTablesService = sectionAccessTablesService;
		_formulasService = formulasService;
		_sectionAccessTablesFacade = sectionAccessTablesFacade;
		_accessCheckerFacade = accessCheckerFacade;
		_dataExportPreparerFactory = dataExportPreparerFactory;
		// Captured once here, so a user change after construction is not seen unless the PDF
		// methods replace it from a token.
		_user = _context.HttpContext?.User;
		_visualizationsExportSettings = visualizationsExportSettings.Value;
		_logger = logger;
		_mapper = mapper;
	}

	/// <summary>
	/// Экспорт данных на страницу дашборда
	/// </summary>
	/// <param name="exportConfig">Экспорт страницы дашборда</param>
	public async Task<IOperationResult<ITableFormatExportContent>> ExportDataAsync(ExportDataConfigViewModelOld exportConfig, CancellationToken cToken)
	{
		// Both includes start from Application because ThenInclude chains only off the last
		// Include; this loads the application's directory and groups in one query.
		var dashboard = await _db.Dashboards
			.Include(d => d.Application)
			.ThenInclude(a => a.Directory)
			.Include(d => d.Application)
			.ThenInclude(a => a.ApplicationGroups)
			.FirstOrDefaultAsync(f => f.Id == exportConfig.DashboardId, cToken);

		if (dashboard is null)
		{
			return OperationResult.NotFound<ITableFormatExportContent>();
		}

		// The three checks short-circuit in order: dashboard read, application read, then
		// application export; the first false skips the rest.
		var hasAccessToDashboard =
			await _accessCheckerFacade.CheckAsync<Dashboard, int>(dashboard.Id, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Export, cToken);
		if (!hasAccessToDashboard)
		{
			return OperationResult.AccessDenied<ITableFormatExportContent>();
		}

		// Must run before the query step, because the data source passed to
		// PrepareDashboardItemResultAsync is read from this container.
		await _applicationDataContainer.InitializeAsync(dashboard.ApplicationId, cToken);

		var exportFileType = exportConfig.FileOptions.FileType;
		// Both Xlsx and RawXlsx are served as a spreadsheet MIME type; every other format is
		// labelled text/csv.
		var contentType = exportFileType is ExportFormat.Xlsx or ExportFormat.RawXlsx
			? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
			: "text/csv";
		var title = exportConfig.FileOptions.Title.Replace("ZALDETEC_", "");

		// An empty export is returned when the config is null, has no keys, or every entry holds
		// zero data items; for example keys "rows" and "columns" each with an empty Data list
		// still yield an empty package with the limit flag false.
		if (exportConfig.DataConfig is null ||exportConfig.DataConfig.Count == 0 || exportConfig.DataConfig.All(config => config.Value.Data.Count == 0))
		{
			IPackage emptyPackage = exportFileType is ExportFormat.Xlsx or ExportFormat.RawXlsx
				? _excelPackageCreator.CreateEmptyPackage()
				: _csvPackageCreator.CreateEmptyPackage();
			return OperationResult.Success<ITableFormatExportContent>(new TableFormatExportContent(
				new ExportEntity(exportConfig.DashboardId, title),
				new FileContent(emptyPackage.ToByteArray(), contentType),
				false));
		}

		// Tags each item with the axis it came from, so later steps can tell row fields from
		// column fields; keys other than "columns" and "rows" are left untouched.
		foreach (var key in exportConfig.DataConfig.Keys)
		{
			switch (key)
			{
				case "columns":
					exportConfig.DataConfig[key].Data.ForEach(item => item.Properties.ApplyFor = RowOrColumnType.columns);

					break;
				case "rows":
					exportConfig.DataConfig[key].Data.ForEach(item => item.Properties.ApplyFor = RowOrColumnType.rows);

					break;
			}
		}

		// Guarantees a non-null additional config, which the RLS assignment and query call below
		// dereference without a check.
		exportConfig.DataConfigAdditional ??= new DataConfigAdditional();
		var type = (GraphType)exportConfig.GraphTypeId;

		try
		{
			if (exportConfig.DataConfigAdditional is not null)
			{
				// Plain and pivot tables export without conditional formatting, so both the format
				// models and their source fields are dropped before any preparation.
				if (type is GraphType.table or GraphType.pivot_table)
				{
					exportConfig.DataConfigAdditional.ConditionalFormatViewModels = null;
					exportConfig.DataConfigAdditional.ConditionalFormatSourceFields = null;
				}

				// ExtraHints becomes an empty hint for every graph type (the current GraphType has no
				// ItemControl, the one type that got null). The `with` expression assigns a new
				// instance and does not edit the old one.
				var clearExtraHints = true;

				exportConfig.DataConfigAdditional = exportConfig.DataConfigAdditional with
				{
					ExtraHints = clearExtraHints
						? new ExtraHint
						{
							FlatDataConfigs = [],
							CurrentKeys = [],
						}
						: null,
				};

				// Runs after the ExtraHints reset, so the hints it maps and passes to the pruning
				// step are the emptied ones and flat configs referenced only by hints are removed.
				ClearUnusedFlatDataConfigs(exportConfig);


				// The additional config is prepared first, then formulas in the main config and
				// then in the flat configs; each call receives the same additional config object.
				_formulasService.PrepareDataConfigAdditional(exportConfig.DataConfig, exportConfig.DataConfigAdditional, dashboard.ApplicationId, (GraphType)exportConfig.GraphTypeId);

				_formulasService.PrepareFormulasInDataConfig(exportConfig.DataConfig, exportConfig.DataConfigAdditional, dashboard.ApplicationId, true, false);
				_formulasService.PrepareDataFlatDataConfig(exportConfig.FlatDataConfigs, exportConfig.DataConfigAdditional, dashboard.ApplicationId, true);

				// The flat configs are replaced by the prepared dictionary, so the conditional
				// lookup below searches the prepared keys.
				exportConfig.FlatDataConfigs = _dataConfigService.PrepareFlatDataConfigs(exportConfig.FlatDataConfigs);

				if (!string.IsNullOrEmpty(exportConfig.DataConfigAdditional?.ConditionalDisplayViewModel?.Source))
				{
					// The display source carries a prefix that the flat-config keys lack, so it is
					// stripped before the lookup; when no key matches, ConditionalDataConfigItem
					// keeps whatever value it already had.
					var key = ConditionalService.GetFlatDataKeyWithoutPrefix(exportConfig.DataConfigAdditional.ConditionalDisplayViewModel.Source);

					if (exportConfig.FlatDataConfigs.TryGetValue(key, out var item))
					{
						exportConfig.DataConfigAdditional.ConditionalDataConfigItem = item;
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Any failure while normalizing the config ends the export with an error result
			// instead of propagating.
			return OperationResult.Error<ITableFormatExportContent>(ex);
		}

		try
		{
			await _dataConfigService.RemoveAllInapplicableFiltersAsync(exportConfig.DataConfig, exportConfig.DataConfigAdditional, dashboard.ApplicationId);
		}
		catch (SpecifiedFieldsCouldNotBeConnected)
		{
			// This specific failure is reported through its own exception type so callers can tell
			// unconnectable fields apart from other errors.
			return OperationResult.Error<ITableFormatExportContent>(new SpecifiedFieldsCouldNotBeConnectedException());
		}
		catch (Exception ex)
		{
			return OperationResult.Error<ITableFormatExportContent>(ex);
		}

		// Field ids include those referenced by the additional config, so data sets used only by
		// filters or extras are access-checked too.
		var fieldIds = exportConfig.DataConfig.GetAllFieldIds(exportConfig.DataConfigAdditional, true);
		var fields = await _db.DataSetFields.Include(i => i.DataSet).Where(w => fieldIds.Contains(w.Id)).ToListAsync(cToken);
		var dataSets = fields.Select(s => s.DataSet).Distinct();

		// Every data set behind the requested fields must be readable; the first one that is not
		// stops the export with an error naming its id and name.
		foreach (var dataSet in dataSets)
		{
			if (!await _accessCheckerFacade.CheckAsync<DataSet, int>(dataSet.Id, AllowOperationType.Read, cToken))
			{
				return OperationResult.Error<ITableFormatExportContent>(new AccessDeniedWithExportException((dataSet.Id, dataSet.Name), $"Access denied for DataSet: {dataSet.Name} (ID: {dataSet.Id})"));
			}
		}


		// Duplicate aliases are rejected before querying, since the exported columns are keyed by
		// alias.
		if (!exportConfig.DataConfig.IsAliasesUniqueness())
		{
			return OperationResult.Error<ITableFormatExportContent>(new AllAliasesShouldBeUniqueException());
		}

		bool alreadyCheckRestrictions = false;
		// A successful lookup means the application has a section access table, and restrictions
		// are then taken from it instead of from the application RLS service.
		var tableIdResult = await _sectionAccessTablesService.GetAsync(dashboard.ApplicationId, cToken);

		if (tableIdResult.Status == StatusOperation.Success)
		{
			alreadyCheckRestrictions = true;
		}

		List<DataFilterGroup> rls = new();

		if (alreadyCheckRestrictions)
		{
			var model = tableIdResult.Result;
			// Only id and alias are passed to the section access facade; the non-null assertion
			// assumes every loaded field has an alias.
			var fieldDTOs = fields.Select(field => new DataSetFieldDTO
			{
				Id = field.Id,
				ColumnAlias = field.ColumnAlias!
			}).ToList();

			var restrictionsResult = await _sectionAccessTablesFacade.GetDashboardRestrictionsForUserAsync(
				model,
				fieldDTOs,
				await _usersService.GetCurrentUserIdAsync(cToken),
				dashboard.ApplicationId,
				cToken);

			// A denial from section access rejects the whole export, not just some rows.
			if (restrictionsResult.Status == SectionAccessResultStatus.AccessDenied)
			{
				return OperationResult.AccessDenied<ITableFormatExportContent>();
			}

			if (restrictionsResult.Status == SectionAccessResultStatus.Error)
			{
				// Prefers the facade's exception, then one built from its message, then a fixed
				// message when both are null.
				return OperationResult.Error<ITableFormatExportContent>(
					restrictionsResult.Exception ?? new Exception(restrictionsResult.Message ??
						"Failed to calculate section access restrictions."));
			}

			rls = restrictionsResult.Result.RlsFilters;
		}
		else
		{
			// Fallback path: row-level filters come from the application's external id and the
			// current user.
			rls = await _restrictionsService.GetApplicationRlsForCurrentUserAsync(dashboard.Application.ExternalId, cToken);
		}

		// The filters travel inside the additional config into the query, so every exported row is
		// limited by them.
		exportConfig.DataConfigAdditional.RlsFilters = rls;

		exportConfig.ViewOptions ??= new ViewModels.Dashboard.Item.DashboardItemViewOptionsViewModel();
		// Exports always read the first page; pivot tables get size 0 while every other type is
		// capped at MaxRows, for example 10000 rows when MaxRows is 10000.
		exportConfig.ViewOptions.Pager = new ViewModels.Dashboard.Item.DataItemViewPager
		{
			Size = type == GraphType.pivot_table ? 0 : _visualizationsExportSettings.MaxRows,
			Page = 1
		};

		BaseGraphResult result;

		try
		{
			result = await _queryDataService.PrepareDashboardItemResultAsync(exportConfig.DataConfig,
				exportConfig.DataConfigAdditional, exportConfig.ViewOptions, dashboard.ApplicationId, _applicationDataContainer.DataSource, type, exportConfig.FlatDataConfigs, true, cToken);
		}
		catch (Exception ex)
		{
			return OperationResult.Error<ITableFormatExportContent>(ex);
		}

		IPackage package;

		// Raw spreadsheets of pivot tables skip the generic preparer and build directly from the
		// pivot result, so result.Data must be a PivotTableResult for this type.
		if (exportFileType == ExportFormat.RawXlsx && type == GraphType.pivot_table)
		{
			package = _excelPackageCreator.CreatePackageForPivotTable(exportConfig, _localizerShared, (PivotTableResult)result.Data);
		}
		else
		{
			// Hidden names are computed from the sort and top settings so the preparer can leave
			// those helper columns out of the file.
			var hiddenColumnsNames = GetHiddenColumnsNames(exportConfig);
			var dataForExport = _dataExportPreparerFactory.Create(type)
				.PrepareData(result, exportConfig, _localizerShared, hiddenColumnsNames);

			// A reached limit is logged with the cap value and is also returned in the result so
			// the caller can report a truncated file.
			if (result.IsDataRowsLimitReached)
			{
				_logger.LogWarning("When exporting graph with type '{graphType}' in dashboard with id {id}, count rows limit was reached. Count rows were uploaded: {limit}.",
					type, dashboard.Id, _visualizationsExportSettings.MaxRows);
			}

			package = exportFileType == ExportFormat.Xlsx
				? _excelPackageCreator.CreatePackage(exportConfig, _localizerShared, dataForExport)
				: _csvPackageCreator.CreatePackage(exportConfig, _localizerShared, dataForExport);
		}

		return OperationResult.Success<ITableFormatExportContent>(new TableFormatExportContent(
			new ExportEntity(exportConfig.DashboardId, title),
			new FileContent(package.ToByteArray(), contentType),
			result.IsDataRowsLimitReached));
	}

	/// <summary>
	/// Converts the loose view models to their typed forms so the shared repository helper can
	/// decide which flat configs are still referenced, then converts the survivors back.
	/// </summary>
	private void ClearUnusedFlatDataConfigs(ExportDataConfigViewModelOld exportConfig)
	{
		var flatDataConfigs = _mapper.Map<Dictionary<string, TypeProperties>>(exportConfig.FlatDataConfigs);
		var dataConfigs = _mapper.Map<Dictionary<string, ViewModels.Dashboard.Item.TypedDataConfig>>(exportConfig.DataConfig);
		var dataConfigAdditional = _mapper.Map<ViewModels.Dashboard.Item.TypedDataConfigAdditional>(exportConfig.DataConfigAdditional);

		// With no flat configs there is nothing to prune, and the sorting keys are also left as
		// they are.
		if (flatDataConfigs is null)
		{
			return;
		}

		var newFlatDataConfigs = DashboardItemRepositoryService.ClearFlatDataConfig(
			flatDataConfigs,
			dataConfigs,
			dataConfigAdditional.ConditionalFormatViewModels,
			dataConfigAdditional.ConditionalDisplayViewModel,
			dataConfigAdditional.ReferenceLineViewModels,
			dataConfigAdditional.TypedExtraHints,
			dataConfigAdditional.AppliedDrill);

		exportConfig.FlatDataConfigs = _mapper.Map<Dictionary<string, DataConfigItem>>(newFlatDataConfigs);

		// Sorting keys are pruned against the surviving flat-config keys, so this must run after
		// the flat configs are replaced.
		ClearUnusedExplorationSortingKeys(exportConfig, newFlatDataConfigs.Keys);
	}

	/// <summary>
	/// Keeps only sorting keys that are non-empty and whose prefix-free form matches the
	/// prefix-free form of a surviving flat-config key, compared ordinally; the original order is
	/// preserved.
	/// </summary>
	private static void ClearUnusedExplorationSortingKeys(
		ExportDataConfigViewModelOld exportConfig,
		IEnumerable<string> usedFlatDataConfigKeys)
	{
		var sortingKeys = exportConfig.DataConfigAdditional?.ExplorationConfigs?.PlainExplorationSorting;
		if (sortingKeys is null)
		{
			return;
		}

		var normalizedUsedKeys = usedFlatDataConfigKeys
			.Select(ConditionalService.GetFlatDataKeyWithoutPrefix)
			.ToHashSet(StringComparer.Ordinal);

		exportConfig.DataConfigAdditional.ExplorationConfigs.PlainExplorationSorting = [..
			sortingKeys.Where(key =>
				!string.IsNullOrEmpty(key) &&
				normalizedUsedKeys.Contains(ConditionalService.GetFlatDataKeyWithoutPrefix(key)))];
	}

	/// <summary>
	/// Collects column titles the export should hide: sort helper columns for pivot tables in
	/// formats other than Xlsx, and the top-N field when one is set.
	/// </summary>
	private static string[] GetHiddenColumnsNames(ExportDataConfigViewModelOld exportConfig)
	{
		var type = (GraphType)exportConfig.GraphTypeId;

		var hiddenColumnsNames = new List<string>();

		if (exportConfig.DataConfigAdditional is not null)
		{
			if (exportConfig.DataConfigAdditional.DataSort is not null)
			{
				if (type != GraphType.pivot_table)
				{
					foreach (var item in exportConfig.DataConfigAdditional.DataSort)
					{
						// IsColumnCanBeHidden returns true for every item of the current config value
						// types, so no sort column is added here.
						if (!IsColumnCanBeHidden(item, type))
						{
							hiddenColumnsNames.Add(item.Properties.Title);
						}
					}
				}
				else if (exportConfig.FileOptions.FileType != ExportFormat.Xlsx)
				{
					// Pivot sorting adds helper columns whose names end in a fixed suffix; a sort
					// on "Revenue" exported to CSV hides "Revenue__sorting_cols".
					foreach (var item in exportConfig.DataConfigAdditional.DataSort)
					{
						hiddenColumnsNames.Add(item.Properties.Title + "__sorting_cols");
					}

				}
			}

			// The top-N field is hidden for every graph type and format whenever it is present.
			var dataTop = exportConfig.DataConfigAdditional.DataTop;

			if (dataTop is not null)
			{
				hiddenColumnsNames.Add(dataTop.Properties.Title);
			}
		}

		return hiddenColumnsNames.ToArray();
	}

	internal static bool IsColumnCanBeHidden(DataConfigItem item, GraphType graphType)
	{
		// Only Report-typed items on graphs other than XmR could not be hidden; the current
		// ConfigValueType and GraphType have neither.
		return true;
	}

	/// <summary>
	/// Returns the ids of public dashboards the given user may read, ordered by SortOrder, followed
	/// by the user's own non-public dashboards, also ordered by SortOrder; this order becomes the
	/// page order of the application PDF.
	/// </summary>
	private async Task<IEnumerable<int>> GetDashboardIdsByApplicationIdAsync(Guid appId, string ownerId, CancellationToken ctx)
	{
		var application = await _db.Applications.Include(i => i.Dashboards)
			.FirstOrDefaultAsync(f =>
			f.ExternalId == appId, ctx);

		var dashboardsPublic = application.Dashboards.Where(x => x.IsPublic);
		// Only the public set is filtered through access rules; the owner's private dashboards are
		// included by ownership alone.
		var publicAccessForDashboard = await _accessCheckerFacade.WithUser(ownerId).AddAccessFilterAsync<ZaldeTec.Database.Entities.Dashboard, int>(dashboardsPublic, AllowOperationType.Read, ctx);
		var publicBySortOrder = publicAccessForDashboard.OrderBy(x => x.SortOrder).ToList();

		var dashboardsByUserOwner = application.Dashboards.Where(x => !x.IsPublic && x.OwnerId == ownerId);
		var userBySortOrder = dashboardsByUserOwner.OrderBy(x => x.SortOrder).ToList();

		return publicBySortOrder.Concat(userBySortOrder).DistinctBy(x => x.Id).Select(x => x.Id).ToList();
	}

	/// <summary>
	/// Height of a dashboard in grid units: the lowest item bottom (Y plus Height) plus two, or 0
	/// when the dashboard has no items or the view settings could not be read.
	/// </summary>
	private async Task<int> CalculateCustomHeightByDashboardAsync(int dashboardId, CancellationToken cToken)
	{
		var viewSettings = await _viewSettingsRepository.GetAllWhereAsync(
			new DashboardItemViewSettingsRepositoryFilter
			{
				DashboardId = new() { Equal = dashboardId }
			}, cToken);


		if (!(await _db.DashboardItems.Where(x => x.DashboardId == dashboardId).ToListAsync(cToken)).Any() ||
		    viewSettings.Status != StatusOperation.Success)
		{
			return 0;
		}

		// For items at Y=0 with Height 10 and at Y=10 with Height 8, the bottoms are 10 and 18, so
		// the result is 18 + 2 = 20.
		var height = viewSettings.Result.Select(s => s.Height + s.Y).Max() + 2;

		return height;
	}

	/// <summary>
	/// Same height rule as the single-dashboard version, computed for many dashboards with one
	/// settings query and one dashboard query.
	/// </summary>
	private async Task<IDictionary<int, int>> CalculateCustomHeightByApplicationAsync(IEnumerable<int> dashboardsIds, CancellationToken cToken)
	{
		var result = await _viewSettingsRepository.GetAllWhereAsync(
			new DashboardItemViewSettingsRepositoryFilter
			{
				DashboardId = new() { ContainsIn = dashboardsIds.ToArray() }
			}, cToken);

		if (result.Status != StatusOperation.Success)
		{
			return new Dictionary<int, int>();
		}

		// Each item is paired with its own view setting by item id; items without a setting are
		// dropped, so a dashboard with no matched items is missing from the result.
		var dataAsync = (await _db.Dashboards.Include(x => x.Items).Where(x => dashboardsIds.Contains(x.Id)).ToListAsync(cToken))
			.SelectMany(x => x.Items, (dashboard, item) => new
			{
				Id = dashboard.Id,
				ApplicationId = dashboard.ApplicationId,
				viewSetting = result.Result.FirstOrDefault(f => f.DashboardItemId == item.Id)
			}).Where(x => x.viewSetting != null).Select(x => new
			{
				x.Id,
				x.ApplicationId,
				sum = x.viewSetting.Height + x.viewSetting.Y
			}).GroupBy(x => new { x.Id, x.ApplicationId });


		if (!dataAsync.Any())
		{
			return new Dictionary<int, int>();
		}

		var heights = dataAsync.Select(s => new
		{
			s.Key.Id,
			MaxHeight = s.Max(m => m.sum)
		});

		// A dashboard whose tallest item bottom is 18 maps to 20; callers must treat a missing key
		// as having no computed height.
		return heights.Select(k => new
		{
			k.Id,
			Height = k.MaxHeight + 2
		}).ToDictionary(k => k.Id, k => k.Height);
	}

	/// <summary>
	/// Получает размер рабочей зоны из JSON конфигурации
	/// </summary>
	/// <param name="flatGraphConfigs">JSON конфигурация дашборда</param>
	/// <returns>Кортеж с размерами рабочей зоны и финальной высотой</returns>
	private static (int? WorkZoneSize, int? DisplayHeight) GetWorkZoneSize(System.Text.Json.JsonDocument flatGraphConfigs)
	{
		// The three values are read by fixed keys from the application's graph configs; a null
		// document leaves every value null.
		var isManualChangeSize = flatGraphConfigs?.RootElement.Get("37df7ee61bd32ac30017a269");
		var workZoneWidth = flatGraphConfigs?.RootElement.Get("2b8a0f26ec77deba78b93b30");
		var workZoneHeight = flatGraphConfigs?.RootElement.Get("9eec66eb9e2e0872d148e483");

		// A fixed work zone applies only when the flag is JSON true; then its width is used if it
		// is an integer, otherwise 1280.
		int? workZoneSize = isManualChangeSize?.ValueKind == System.Text.Json.JsonValueKind.True
			? (workZoneWidth?.TryGetInt32(out var width) == true ? width : 1280)
			: null;

		int? displayHeight = workZoneHeight?.TryGetInt32(out var height) == true ? height : null;

		return (workZoneSize, displayHeight);
	}

	/// <summary>
	/// Определяет кастомную высоту для PDF в зависимости от настроек
	/// </summary>
	/// <param name="options">Параметры генерации PDF</param>
	/// <param name="calculatedCustomHeight">Рассчитанная высота дашборда</param>
	/// <param name="flatGraphConfigs">JSON конфигурация дашборда</param>
	/// <returns>Кастомная высота для PDF или null</returns>
	private static int? GetCustomHeightForPdf(IPdfGenerateOptions options, int? calculatedCustomHeight, System.Text.Json.JsonDocument flatGraphConfigs)
	{
		// Returns null for any format other than Custom (sized by the panel). Content is scaled by
		// CustomSize.Width divided by the display height, which defaults to 1920 when unset. For
		// example, width 960 over 1920 gives a scale of 0.5.
		if (options.Format != PdfPaperFormat.Custom)
		{
			return null;
		}

		// A fixed work zone takes precedence over the height computed from the grid.
		var (workZoneSize, displayHeight) = GetWorkZoneSize(flatGraphConfigs);

		const int heightTrimmingCoefficient = 1920;
		// With Width 1440 and a stored display height of 1080, the scale is about 1.333; a work
		// zone of 1280 then gives ceil(1706.7) = 1707.
		var scale = (float)options.CustomSize.Width / (displayHeight ??= heightTrimmingCoefficient);

		if (workZoneSize != null)
		{
			return (int)Math.Ceiling(workZoneSize.Value * scale);
		}

		// Without a work zone the grid height is scaled and rounded down, and the page is never
		// shorter than CustomSize.Height; a missing height counts as 0, so the result falls back
		// to CustomSize.Height.
		calculatedCustomHeight = (int)Math.Floor(calculatedCustomHeight.GetValueOrDefault() * scale);

		return Math.Max(calculatedCustomHeight!.Value, options.CustomSize.Height);
	}

	public async Task<IOperationResult<IExportContent>> ExportDashboardItemPdf(int itemId, IResponseContext context,
		IPdfGenerateOptions options,
		ProcessType processType = ProcessType.Ordinary, CancellationToken cToken = default)
	{
		// The dashboard is included because the access checks below need its application id.
		var item = await _db.DashboardItems
			.Include(di => di.Dashboard)
			.FirstOrDefaultAsync(di => di.Id == itemId, cToken);

		// Requests without an HTTP user, such as those made from a token-bearing response context,
		// resolve the user from that token instead.
		if (_user is null)
		{
			_user=_tokenService.GetUserClaimsFromToken(context.UserToken);
		}

		var userId = await _usersService.GetUserIdByName(_user.Identity?.Name);
		if (item is null)
		{
			return OperationResult.NotFound<IExportContent>();
		}

		// Items without a title are named by the localized label of their graph type, used in the
		// file entity and in access errors.
		string title = item.Title ?? _localizerShared[$"GraphType.{item.GraphType}"];

		var hasAccessToDashboard =
			await _accessCheckerFacade.WithUser(userId).CheckAsync<Dashboard, int>(item.DashboardId, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(item.Dashboard.ApplicationId, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(item.Dashboard.ApplicationId, AllowOperationType.Export, cToken);

		if (!hasAccessToDashboard)
		{
			// Access failures are returned as an error carrying the dashboard id and item title
			// rather than as a plain access-denied status.
			return OperationResult.Error<IExportContent>(new AccessDeniedWithExportException((item.DashboardId, title), nameof(OperationResult.AccessDenied)));
		}


		// Single items get no computed height, so for Custom paper the URL falls back to
		// CustomSize.Height.
		PdfPageDto page = new(CreatePdfUrl(ResourceType.DashboardItem, context, options, item.DashboardId, item.Id), null);
		var operation = await _pdfGenerator.GetPdfByUrlAsync(page, options, processType, cToken);
		return CreatePdfExportResult(operation, new(item.DashboardId, title));
	}

	public async Task<IOperationResult<IExportContent>> ExportDashboardPdf(int dashboardId, IResponseContext context,
		IPdfGenerateOptions options, ProcessType processType = ProcessType.Ordinary,
		CancellationToken cToken = default)
	{
		// The application is included because its graph configs feed the Custom height
		// calculation.
		var dashboard = await _db.Dashboards
			.Include(x => x.Application)
			.FirstOrDefaultAsync(f => f.Id == dashboardId, cToken);

		if (_user is null)
		{
			_user = _tokenService.GetUserClaimsFromToken(context.UserToken);
		}

		var userId = await _usersService.GetUserIdByName(_user.Identity?.Name);
		if (dashboard is null)
		{
			return OperationResult.NotFound<IExportContent>();
		}

		var hasAccessToDashboard =
			await _accessCheckerFacade.WithUser(userId).CheckAsync<Dashboard, int>(dashboard.Id, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Export, cToken);

		if (!hasAccessToDashboard)
		{
			return OperationResult.Error<IExportContent>(new AccessDeniedWithExportException((dashboard.Id, dashboard.Name), nameof(OperationResult.AccessDenied)));
		}

		// The dashboard height is computed only for Custom. Other formats rely on the
		// paper format alone.
		int? customHeight = options.Format == PdfPaperFormat.Custom
			? GetCustomHeightForPdf(options, await CalculateCustomHeightByDashboardAsync(dashboard.Id, cToken), dashboard.Application?.FlatGraphConfigs)
			: null;

		// The same computed height goes both into the page URL and into the page descriptor passed
		// to the generator.
		PdfPageDto page = new(CreatePdfUrl(ResourceType.Dashboard, context, options, dashboard.Id, customHeight: customHeight), customHeight);
		var operation = await _pdfGenerator.GetPdfByUrlAsync(page, options, processType, cToken);
		return CreatePdfExportResult(operation, new(dashboard.Id, dashboard.Name));
	}

	public async Task<IOperationResult<IExportContent>> ExportApplicationPdf(Guid applicationId,
		IResponseContext context, IPdfGenerateOptions options, ProcessType processType = ProcessType.Ordinary,
		CancellationToken cToken = default)
	{
		// Dashboards are included here, but the page list is built by a separate query in
		// GetDashboardIdsByApplicationIdAsync.
		var application = await _db.Applications
			.Include(i => i.Dashboards)
			.FirstOrDefaultAsync(f =>
			f.ExternalId == applicationId, cToken);

		if (application is null)
		{
			return OperationResult.NotFound<IExportContent>();
		}

		if (_user is null)
		{
			_user=_tokenService.GetUserClaimsFromToken(context.UserToken);
		}

		var userId = await _usersService.GetUserIdByName(_user.Identity?.Name);

		var hasAccessToDashboard =
			await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(application.Id, AllowOperationType.Read, cToken)
			&& await _accessCheckerFacade.WithUser(userId).CheckAsync<Application, int>(application.Id, AllowOperationType.Export, cToken);

		if (!hasAccessToDashboard)
		{
			return OperationResult.Error<IExportContent>(new AccessDeniedWithExportException((application.Id, application.Name), nameof(OperationResult.AccessDenied)));
		}

		// Page order follows that method: readable public dashboards first, then the user's own
		// private ones.
		var dashboardsIds = await GetDashboardIdsByApplicationIdAsync(applicationId, userId, cToken);
		var pagesUrls = new List<PdfPageDto>();
		var isFirstPage = false;
		// Heights are computed once for all dashboards before the loop instead of one query per
		// page.
		var responseDict = await CalculateCustomHeightByApplicationAsync(dashboardsIds, cToken);

		foreach (var dashboardId in dashboardsIds)
		{
			// The flag is false only for the first page, so the first dashboard is rendered with
			// skipFilters=false and every later one with skipFilters=true.
			if (pagesUrls.Count >= 1)
			{
				isFirstPage = true;
			}

			// GetCustomHeightForPdf returns null for non-Custom formats, so this call is safe for
			// every paper format; a dashboard absent from the height map passes null.
			var customHeight = GetCustomHeightForPdf(options, responseDict.TryGetValue(dashboardId, out var h) ? h : null, application.FlatGraphConfigs);

			PdfPageDto page = new(
				CreatePdfUrl(ResourceType.Dashboard, context, options, dashboardId, skipFilters: isFirstPage, customHeight: customHeight),
				customHeight);

			pagesUrls.Add(page);

		}

		// All page URLs are rendered in one generator call, producing a single file in list order.
		var operation = await _pdfGenerator.GetPdfByUrlsAsync(pagesUrls, options, processType, cToken);

		return CreatePdfExportResult(operation, new(application.Id, application.Name));
	}

	public async Task<IOperationResult<IExportContent>> ExportResourcePdfAsync(int resourceType, int resourceId,
		IResponseContext context, IPdfGenerateOptions options, ProcessType processType = ProcessType.Ordinary,
		CancellationToken cToken = default)
	{
		// The integer is cast without range checks; values outside the three handled types end in
		// UnsupportedResourceTypeForPdfExport.
		var type = (ResourceType)resourceType;
		var exportOperation = type switch
		{
			ResourceType.Application => await ExportApplicationPdf(
				await _db.Applications.AsNoTracking().Where(x => x.Id == resourceId).Select(x => x.ExternalId).FirstOrDefaultAsync(cToken),
				context,
				options,
				processType,
				cToken),
			ResourceType.Dashboard => await ExportDashboardPdf(resourceId, context, options, processType, cToken),
			ResourceType.DashboardItem => await ExportDashboardItemPdf(resourceId, context, options, processType, cToken),
			_ => throw new UnsupportedResourceTypeForPdfExport((ResourceType)resourceType),
		};
		return exportOperation;
	}

	/// <summary>
	/// Maps the generator's status onto an export result that always carries the entity id and
	/// name; failed statuses get empty file content.
	/// </summary>
	private static IOperationResult<IExportContent> CreatePdfExportResult(
		IOperationResult<IFileContent> operation, ExportEntity entity)
	{
		return operation.Status switch
		{
			StatusOperation.Success => OperationResult.Success<IExportContent>(
				new ExportContent(new ExportEntity(entity.Id, entity.Name), operation.Result)),
			StatusOperation.NotFound => OperationResult.NotFound<IExportContent>(
				new ExportContent(new ExportEntity(entity.Id, entity.Name), new EmptyFileContent())),
			StatusOperation.AccessDenied => OperationResult.AccessDenied<IExportContent>(
				new ExportContent(new ExportEntity(entity.Id, entity.Name), new EmptyFileContent())),
			StatusOperation.Exception when operation.Exception is OperationCanceledException =>
				new OperationResult<IExportContent>(StatusOperation.Exception, operation.Exception,
					new ExportContent(new ExportEntity(entity.Id, entity.Name), new EmptyFileContent())),
			StatusOperation.Exception => operation.Exception is BrowserNotInstalledException
				? OperationResult.Error<IExportContent>(
					new BrowserNotInstalledWithInfoException(
						(entity.Id, entity.Name),
						// ReSharper disable once PossibleNullReferenceException
						operation.Exception.Message))
				: OperationResult.Error<IExportContent>(operation.Exception),
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	/// <summary>
	/// Builds the absolute front-end URL the PDF generator renders, from the caller's scheme and
	/// host plus a path for a dashboard or one of its items.
	/// </summary>
	private static string CreatePdfUrl(ResourceType type, IResponseContext context, IPdfGenerateOptions options,
		int dashboardId, int? dashboardItemId = null, bool? skipFilters = null, int? customHeight = null)
	{
		var path = type switch
		{
			ResourceType.Dashboard => $"/export-pdf/dashboard/{dashboardId}/",
			ResourceType.DashboardItem =>
				$"/export-pdf/dashboard/{dashboardId}/item/{dashboardItemId ?? throw new ArgumentNullException(nameof(dashboardItemId))}",
			_ => throw new ArgumentOutOfRangeException(nameof(type))
		};

		var uriBuilder = new UriBuilder($"{context.Scheme}://{context.Host}")
		{
			Path = path
		};

		// The caller's token is always the first query parameter, so the rendered page is loaded
		// as that user.
		List<string> queryParams =
		[
			$"token={context.UserToken}",
		];

		if (skipFilters is not null)
		{
			// Booleans are written in lower case, giving skipFilters=true or skipFilters=false.
			queryParams.Add($"skipFilters={skipFilters.Value.ToString().ToLowerInvariant()}");
		}

		if (options.Format == PdfPaperFormat.Custom)
		{
			// For dashboard 5 with Custom width 1440 and computed height 800, the query becomes
			// token=...&format=custom&width=1440&height=800&orientation=...; without a computed
			// height, CustomSize.Height is used.
			var heightDisplay = customHeight ?? options.CustomSize.Height;
			queryParams.Add("format=custom");
			queryParams.Add($"width={options.CustomSize.Width}");
			queryParams.Add($"height={heightDisplay}");
		}
		else
		{
			// Non-custom formats are sent by their enum name and carry no width or height.
			queryParams.Add($"format={Enum.GetName(options.Format)!}");
		}

		queryParams.Add($"orientation={options.Orientation.ToFrontendString()}");

		uriBuilder.Query = string.Join("&", queryParams);

		var pdfTask = uriBuilder.Uri.ToString();
		return pdfTask;
	}
}
