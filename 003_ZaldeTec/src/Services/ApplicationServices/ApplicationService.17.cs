/*
 * Creates, reads, updates, duplicates and deletes analytic applications, with their data sets,
 * data source links, dashboards and view settings, using Entity Framework Core over PostgreSQL.
 * Write paths first check rights through the restrictions service, then change tracked entities,
 * save them, and commit or roll back through the shared transaction manager. A change to an
 * application's data sets or sources goes through SaveApplicationRelatedDataAsync, which checks
 * storage types, rebuilds the source links, reloads available fields and then recalculates formats
 * and data through the DWH service. Single deletion and export are handed to separate
 * collaborators, while bulk deletion removes dependent rows with set-based deletes inside one
 * transactional call. All methods share one injected database context, so tracked changes from one
 * step are written by whichever SaveChangesAsync runs next.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using Microsoft.Extensions.Localization;
using Npgsql;
using ZaldeTec.Configs;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ApplicationsDTOs;
using ZaldeTec.DTOs.DirectoriesDTOs;
using ZaldeTec.DTOs.ExportsDTOs.DataExportDTOs;
using ZaldeTec.Lib.ModelsForExport;
using ZaldeTec.Lib.ModelsForExport.Calendar;
using ZaldeTec.Lib.ModelsForExport.Dataset;
using ZaldeTec.Lib.ModelsForExport.Dataset.ReportViewSet;
using ZaldeTec.Lib.ModelsForHttp.DataSchemas;
using ZaldeTec.Lib.Network.DwhApiClient;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Models.Aggregated;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.Virtual;
using ZaldeTec.ResourcesAuth;
using ZaldeTec.Services.Access.Interfaces;
using ZaldeTec.Services.Import;
using ZaldeTec.Services.Import.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.RepositoryService;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.DataSetAndCol;
using ZaldeTec.ViewModels.Dataset;
using ZaldeTec.ViewModels.Dataset.ReportViewSet;
using ZaldeTec.ViewModels.Theme;
using AutoMapper;
using ZaldeTec.Core.SerializationTypes.SerializationEnums;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.ETL.Providers;
using ZaldeTec.Models.DataSetSourceRelations;
using ZaldeTec.Models.IdentityModel;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Services.AppModels.DataSetReplacers;
using ZaldeTec.Services.Interfaces.DataSets;
using ZaldeTec.Services.RepositoryService.MappingsService.Interfaces;
using ZaldeTec.ViewModels.DataSources;
using ZaldeTec.ViewModels.DataHandler;
using ZaldeTec.ViewModels.XstorageTables;
using ZaldeTec.ViewModels.XstorageTables.Enums;

namespace ZaldeTec.Services.ApplicationServices;

/// <summary>
/// Сервис для работы с аналитиками.
/// </summary>
public sealed partial class ApplicationService : IApplicationService
{
	private readonly IAuditService _auditService;
	private readonly ZaldeTecDatabaseContext _db;
	private readonly IResourceService _resourceService;
	private readonly IDataSetsService _dataSetsService;
	private readonly IDataHandlersService _dataHandlersService;
	private readonly IMapper _mapper;
	private readonly RestrictionsService _restrictionsService;
	private readonly IUsersService _usersService;
	private readonly IStringLocalizer<SharedResource> _sharedLocalizer;
	private readonly ILogger<ApplicationService> _logger;
	private readonly ISecurityRuleService _securityRuleService;
	private readonly IResourceMediator _resourceMediator;
	private readonly IAccessCheckerFacade _accessCheckerFacade;
	private readonly IApplicationFilterService _applicationFilterService;
	private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;
	private readonly IUserFilterService _userFilterService;
	private readonly IModifyExpressionService _modifyExpressionService;
	private readonly DashboardItemRepositoryService _dashboardItemRepositoryService;
	private readonly IApplicationViewSettingsService _applicationViewSettingsService;
	private readonly IDwhService _dwhService;
	private readonly IApplicationRepository _appRepo;
	private readonly IApplicationModifiedInfoService _appModifiedInfoService;
	private readonly IPublisherFactory _publisherFactory;
	private readonly IConditionalDisplayService _conditionalDisplayService;
	private readonly IConditionalFormatService _conditionalFormatService;
	private readonly ISectionAccessTablesService _sectionAccessTablesService;
	/// <summary>
	/// Used for explicit CommitAsync/RollbackAsync in create and update, and for
	/// TransactionalCallAsync in bulk deletion.
	/// </summary>
	private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
	private readonly AppExportModelCreator _appExportModelCreator;
	private readonly ApplicationDeleter _appDeleter;
	private readonly ApplicationImporter _appImporter;
	private readonly IFilterService _filterService;
	private readonly IDwhSchemasProvider _dwhSchemasProvider;
	/// <summary>
	/// The constructor receives the concrete DuplicatedDataSetReplacerFactory and keeps it here
	/// under its interface type.
	/// </summary>
	private readonly IDataSetReplacerFactory _dataSetReplacerFactory;
	private readonly ICalendarDataSetsService _calendarDataSetsService;
	private readonly IQueryDataService _queryDataService;

	/// <inheritdoc cref="ApplicationService" />
	public ApplicationService(
		ZaldeTecDatabaseContext db,
		IAuditService auditService,
		IResourceService resourceService,
		IDataSetsService dataSetsService,
		IDataHandlersService dataHandlersService,
		IMapper mapper,
		RestrictionsService restrictionsService,
		IUsersService usersService,
		IStringLocalizer<SharedResource> sharedLocalizer,
		ILogger<ApplicationService> logger,
		ISecurityRuleService securityRuleService,
		IResourceMediator resourceMediator,
		IApplicationFilterService applicationFilterService,
		IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository,
		IUserFilterService userFilterService,
		DashboardItemRepositoryService dashboardItemRepositoryService,
		IModifyExpressionService modifyExpressionService,
		IAccessCheckerFacade accessCheckerFacade,
		IApplicationViewSettingsService applicationViewSettingsService,
		IDwhService dwhService,
		IApplicationRepository appRepo,
		IApplicationModifiedInfoService applicationModifiedInfoService,
		IPublisherFactory publisherFactory,
		IConditionalDisplayService conditionalDisplayService,
		IConditionalFormatService conditionalFormatService,
		ISectionAccessTablesService sectionAccessTablesService,
		ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
		AppExportModelCreator appExportModelCreator,
		ApplicationDeleter appDeleter,
		ApplicationImporter appImporter,
		IFilterService filterService,
		IDwhSchemasProvider dwhSchemasProvider,
		DuplicatedDataSetReplacerFactory dataSetReplacerFactory,
		ICalendarDataSetsService calendarDataSetsService,
		IQueryDataService queryDataService)
	{
		_db = db;
		_auditService = auditService;
		_resourceService = resourceService;
		_dataSetsService = dataSetsService;
		_dataHandlersService = dataHandlersService;
		_mapper = mapper;
		_restrictionsService = restrictionsService;
		_usersService = usersService;
		_sharedLocalizer = sharedLocalizer;
		_logger = logger;
		_securityRuleService = securityRuleService;
		_resourceMediator = resourceMediator;
		_accessCheckerFacade = accessCheckerFacade;
		_applicationFilterService = applicationFilterService;
		_expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
		_userFilterService = userFilterService;
		_dashboardItemRepositoryService = dashboardItemRepositoryService;
		_modifyExpressionService = modifyExpressionService;
		_applicationViewSettingsService = applicationViewSettingsService;
		_dwhService = dwhService;
		_appRepo = appRepo;
		_appModifiedInfoService = applicationModifiedInfoService;
		_publisherFactory = publisherFactory;
		_conditionalDisplayService = conditionalDisplayService;
		_conditionalFormatService = conditionalFormatService;
		_transactionManager = transactionManager;
		_sectionAccessTablesService = sectionAccessTablesService;
		_appExportModelCreator = appExportModelCreator;
		_appDeleter = appDeleter;
		_appImporter = appImporter;
		_filterService = filterService;
		_dwhSchemasProvider = dwhSchemasProvider;
		_dataSetReplacerFactory = dataSetReplacerFactory;
		_calendarDataSetsService = calendarDataSetsService;
		_queryDataService = queryDataService;
	}

	/// <summary>
	/// Проверка файла иконки.
	/// </summary>
	/// <param name="applicationModel">Входная модель файла иконки.</param>
	public IOperationResult<byte[]> CheckFileIcon(ApplicationViewModel applicationModel)
	{
		// Only a FormatException becomes an error result. Any other exception from Convert, such
		// as the ArgumentNullException it raises for a null Icon, goes up to the caller.
		try
		{
			// Icon holds base64 text. For example "AQID" decodes to the three bytes 1, 2, 3, and
			// text with characters outside the base64 alphabet or with a bad length fails here.
			var icon = Convert.FromBase64String(applicationModel.Icon);
			return OperationResult.Success(icon);
		}
		catch (FormatException ex)
		{
			return OperationResult.Error<byte[]>(ex);
		}
	}

	/// <summary>
	/// Метод для создания аналитики (новой пустой).
	/// </summary>
	/// <param name="applicationModel">Входная модель аналитики.</param>
	/// <param name="userId">Id пользователя.</param>
	/// <param name="createdBy">Id пользователя, создавшего запись.</param>
	public async Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel,
		string userId, string createdBy)
	{
		// The target directory must exist before anything is mapped or written. A missing
		// directory ends the call with NotFound and touches nothing.
		var directoryEntity =
			await _db.Directories.FirstOrDefaultAsync(x => x.Id == applicationModel.DirectoryId);
		if (directoryEntity is null)
		{
			_logger.LogWarning(
				$"from: {nameof(CreateApplicationAsync)}. ApplicationId: {applicationModel.Id}, Directory: {applicationModel.DirectoryId}. Директория аналитики не найдена");
			return OperationResult.NotFound<Application>("Директория не найдена");
		}

		// The user needs modification rights on the parent directory, not on the application,
		// because the application does not exist yet.
		if (await _restrictionsService.CheckModificationAccessAsync(ResourceType.Directory,
			    applicationModel.DirectoryId, userId) == false)
		{
			return OperationResult.Forbidden<Application>();
		}

		try
		{
			// The icon is decoded before any dashboards are created, so a bad icon stops the
			// method before it writes anything.
			var icon = CheckFileIcon(applicationModel);
			if (!icon.IsSuccess)
			{
				_logger.LogError(
					$"from: {nameof(CheckFileIcon)}. ApplicationId: {applicationModel.Id}, Directory: {applicationModel.DirectoryId}. Файл иконки аналитики не корректный");
				return OperationResult.Error<Application>("Некорректный файл иконки");
			}

			// AutoMapper turns the view model's data set and data source lists into link entities.
			// These link entities are attached to the new application below and are inserted along
			// with it.
			var dsIds = _mapper.Map<List<Models.ApplicationDataSet>>(applicationModel.DataSets);
			var dtIds =
				_mapper.Map<List<Models.ApplicationDataSource>>(applicationModel.DataSources);

			var dashbordsAndTabs = _mapper.Map<List<Models.DashboardItem>>(applicationModel.Dashboards);

			// Each dashboard item is created one at a time through the repository service before
			// the application row is added. A failure in any item falls into the catch below,
			// which rolls back.
			foreach (var item in dashbordsAndTabs)
				await _dashboardItemRepositoryService.CreateDashboardItem(item, userId);

			// OwnerId falls back to createdBy when userId is empty or only whitespace. CreatedBy
			// always comes from the current user of the resource service, whatever the parameters
			// hold.
			var applicationEntity = new Application
			{
				Name = applicationModel.Name,
				Description = applicationModel.Description,
				ApplicationDataSets = dsIds,
				Directory = directoryEntity,
				DirectoryId = directoryEntity.Id,
				Icon = icon.Result,
				ApplicationDataSources = dtIds,
				Dashboards = dashbordsAndTabs,
				OwnerId = !string.IsNullOrWhiteSpace(userId) ? userId : createdBy,
				CreatedBy = _resourceService.CurrentUserId,
				CreateDate = DateTime.UtcNow.TrimMilliseconds()
			};

			// если датасорс в аналитике не поменялся
			int appSource = applicationModel.DatasourceId;

			// The data source id is copied exactly as it arrives in the view model. No validation
			// or relation check is done at creation time.
			applicationEntity.DatasourceId = appSource;
			applicationEntity.ViewSettings = _mapper.Map<ApplicationViewSettings>(applicationModel.ViewSettings);

			// A SelectedThemeId of 0 means no theme was chosen, so the default theme is looked up.
			// If no theme is flagged as default, the id stays 0.
			if (applicationModel.ViewSettings.SelectedThemeId == 0)
				await SetDefaultThemeInNewApplicationAsync(applicationEntity);

			// The application is saved first so that it gets its database Id. The view settings
			// are then added and saved in a second step.
			_ = await _db.Applications.AddAsync(applicationEntity);
			_ = await _db.SaveChangesAsync();
			await _db.ApplicationViewSettings.AddAsync(applicationEntity.ViewSettings);
			await _db.SaveChangesAsync();

			// Any exception, including one from the dashboard creation above, reaches the catch
			// block. That block logs the error and rolls the transaction manager back before it
			// returns an error result.
			await _transactionManager.CommitAsync();
			return OperationResult.Success(applicationEntity);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				$"from: {nameof(CreateApplicationAsync)}. ApplicationId: {applicationModel.Id}, Directory: {applicationModel.DirectoryId}. Ошибка при создании аналитики");
			await _transactionManager.RollbackAsync();
			return OperationResult.Error<Application>(ex);
		}
	}

	private async Task SetDefaultThemeInNewApplicationAsync(Application application)
	{
		// The first theme with IsDefault set is used. If several themes carry the flag, the choice
		// depends on the order the database returns them in.
		var baseTheme = await _db.Themes
			.FirstOrDefaultAsync(x => x.IsDefault);
		if (baseTheme is not null)
			application.ViewSettings.SelectedThemeId = baseTheme.Id;
	}

	/// <summary>
	/// Метод для обновления основной информации об аналитике.
	/// </summary>
	/// <param name="applicationViewModel">Входная модель аналитики.</param>
	/// <param name="userId">Id пользователя, обновившего запись.</param>
	/// <param name="applicationId">Id аналитики.</param>
	public async Task<IOperationResult<Application>> UpdateApplicationAsync(string userId,
		Guid applicationId,
		ApplicationViewModel applicationViewModel)
	{
		try
		{
			// Directory, data sets, data sources and dashboards with their contents are loaded
			// eagerly. The dashboard diff and GetChangeParameters below compare against these
			// collections, so they must be present.
			var application = await _db.Applications
				.Include(app => app.Directory)
				.Include(app => app.ApplicationDataSets)
				.Include(app => app.ApplicationDataSources)
				.Include(app => app.Dashboards)
				.ThenInclude(x => x.DashboardItemContents)
				.ThenInclude(x => x.Application)
				.FirstOrDefaultAsync(x => x.Guid == applicationId);

			if (application == null)
			{
				return OperationResult.NotFound<Application>("Аналитика не найдена");
			}

			// Rights are checked on the application itself by its integer Id, even though the
			// caller supplies the Guid.
			if (await _restrictionsService.CheckModificationAccessAsync(ResourceType.Application,
				    application.Id, userId) == false)
			{
				return OperationResult.Forbidden<Application>();
			}

			// The current dashboards are cloned before anything is mapped, because the assignment
			// below replaces application.Dashboards. CreateOrUpdateDashboards needs the untouched
			// old state to work out what changed.
			var oldDashboards = application.Dashboards
				.Select(x => x.Clone())
				.ToList();

			// если датасорс менялся проверяем схему доступа
			if (application.DatasourceId != applicationViewModel.DatasourceId
			    && applicationViewModel.DatasourceId != SchemaAccessKey.None
			    && await _db.SchemaAccessTables.AnyAsync(x => x.ApplicationId == application.Id))
			{
				return OperationResult.Error<Application>(
					$"Отменено. Существует схема доступа для аналитики {application.Name}");
			}

			var dashbordsAndTabs = _mapper.Map<List<Models.DashboardItem>>(applicationViewModel.Dashboards);
			// The repository service's result becomes both the local list and the tracked
			// Dashboards collection, so the later SaveChangesAsync writes exactly what it
			// returned.
			dashbordsAndTabs = application.Dashboards = await _dashboardItemRepositoryService.CreateOrUpdateDashboards(
				oldDashboards,
				dashbordsAndTabs,
				userId);

			application.Name = applicationViewModel.Name;
			application.Description = applicationViewModel.Description;
			application.ChangedBy = userId;
			application.ChangeDate = DateTime.UtcNow.TrimMilliseconds();

			// An empty icon, or an icon equal to this exact literal, leaves the stored icon
			// unchanged. Any other value must decode as base64, or the update stops with an error.
			if (!string.IsNullOrWhiteSpace(applicationViewModel.Icon) &&
			    applicationViewModel.Icon != "9j/4AAQSkZJRgABAQEASABIAAD")
			{
				var icon = CheckFileIcon(applicationViewModel);
				if (!icon.IsSuccess)
				{
					_logger.LogError(
						$"from: {nameof(CheckFileIcon)}. ApplicationId: {applicationViewModel.Id}, Directory: {applicationViewModel.DirectoryId}. Файл иконки аналитики не корректный");
					return OperationResult.Error<Application>("Некорректный файл иконки");
				}

				application.Icon = icon.Result;
			}

			// These two queries together pick the theme whose SystemName matches the first
			// SystemName the database returns. Its Id is written into the view settings further
			// down.
			var systemColor = await _db.Themes.Select(x => x.SystemName).FirstOrDefaultAsync();
			var theme = await _db.Themes.FirstOrDefaultAsync(x => x.SystemName == systemColor);


			// Colors are chosen in three steps. If a color row with Id equal to
			// SelectedDarkColorMapId exists, that row alone is used. Otherwise, when ColorMapId is
			// set, every row whose ColorMapId appears as a substring of it is used; for example
			// "abc" matches rows holding "a", "bc" or "abc". Otherwise the list is empty.
			IEnumerable<ApplicationViewSettingsColor> colors =
				(await _db.ApplicationViewSettingsColors
					.FirstOrDefaultAsync(x => x.Id == applicationViewModel.ViewSettings.SelectedDarkColorMapId))?.Id
				is not null
					? await _db.ApplicationViewSettingsColors
						.Where(x => x.Id == applicationViewModel.ViewSettings.SelectedDarkColorMapId)
						.ToListAsync()
					: !string.IsNullOrWhiteSpace(applicationViewModel.ViewSettings.ColorMapId)
						? await _db.ApplicationViewSettingsColors
							.Where(x => applicationViewModel.ViewSettings.ColorMapId.Contains(x.ColorMapId))
							.ToListAsync()
						: Enumerable.Empty<ApplicationViewSettingsColor>();

			var dsIds = _mapper.Map<List<Models.ApplicationDataSet>>(applicationViewModel.DataSets);
			var dtIds = _mapper.Map<List<Models.ApplicationDataSource>>(applicationViewModel.DataSources);

			//Вынесла в метод, для переиспользования в sap.
			await SaveApplicationRelatedDataAsync(
				sourceApplication: application,
				applicationParameters: new ApplicationRelatedDataViewModel()
				{
					DataSets = dsIds.Select(ds => ds.DataSetId).ToArray(),
					DataSources = dtIds.Select(ds => ds.DataSourceId).ToArray(),
					DatasourceId = applicationViewModel.DatasourceId
				});

			// SetupSelectedColors derives the color map ids from the chosen rows. The two
			// assignments below copy those ids back into the view model, so the later mapping of
			// the view model onto the settings keeps them instead of overwriting them.
			application.ViewSettings.SetupSelectedColors(colors);
			if (application.ViewSettings is not null)
				application.ViewSettings.SelectedThemeId = theme.Id;

			applicationViewModel.ViewSettings.ColorMapId = application.ViewSettings.ColorMapId;
			applicationViewModel.ViewSettings.DarkColorMapId = application.ViewSettings.DarkColorMapId;

			// The whole view model is mapped onto the tracked view settings entity, so every
			// mapped setting field takes the incoming value before the save.
			_mapper.Map(applicationViewModel, application.ViewSettings);

			_ = await _db.SaveChangesAsync();
			await _transactionManager.CommitAsync();

			return OperationResult.Success(application);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				$"from: {nameof(UpdateApplicationAsync)} by UserId {userId} Ошибка при обновлении основной информации об аналитике {applicationId}.");
			await _transactionManager.RollbackAsync();
			return OperationResult.Error<Application>(ex);
		}
	}

	/// <summary>
	/// Получить список аналитик по директории.
	/// </summary>
	/// <param name="directoryDto">Входная модель директории.</param>
	/// <param name="user">Пользователь под которым делается запрос данных</param>
	public async Task<IOperationResult<List<ApplicationDto>>> GetApplicationsByDirectoryIdAsync(
		ClaimsPrincipal user,
		DirectoryDTO directoryDto,
		DirectoryApplicationsRequest request)
	{
		try
		{
			// Applications whose data set preload is still InProgress are left out of the listing
			// entirely.
			var query = _db.Applications
				.Where(x => x.DataSetsPreloadState != LoadCheckStateType.InProgress)
				.Include(x => x.ApplicationDataSets)
				.Include(x => x.ApplicationDataSources)
				.AsSingleQuery();

			if (!string.IsNullOrWhiteSpace(request.Search))
			{
				// The search text is upper-cased and wrapped in % wildcards, so "sales" becomes
				// "%SALES%". ILike then matches names that contain "sales" in any letter case.
				var search = $"%{request.Search.ToUpper()}%";
				query = query.Where(x =>
					EF.Functions.ILike(x.Name, search) || EF.Functions.JsonExists(x.UserBag.ToString(), search));
			}

			// A directory Id of 0 means no directory filter, so applications from all directories
			// are listed.
			if (directoryDto.Id != 0)
				query = query.Where(x => x.DirectoryId == directoryDto.Id);

			// The access filter is applied to the query before ordering and execution. Only
			// applications the user may read are ever loaded.
			query = await _resourceService.GetAccessibleResources(
				user,
				ResourceType.Application,
				query,
				ZaldeTecOperations.Read);

			// ApplyOrder sorts by whatever the request specifies. The list is then mapped to DTOs,
			// and any exception produces an error result without details.
			var applications = await query.ApplyOrder(request)
				.ToListAsync();

			return OperationResult.Success(_mapper.Map<List<ApplicationDto>>(applications));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				$"from: {nameof(GetApplicationsByDirectoryIdAsync)}. Directory: {directoryDto.Id}. Ошибка при получении списка аналитик для папки");
			return OperationResult.Error<List<ApplicationDto>>();
		}
	}

	/// <summary>
	/// Получить наборы данных, используемых данной аналитикой.
	/// </summary>
	/// <param name="appId">Id аналитики.</param>
	public async Task<IReadOnlyList<DataSet>> GetDataSetsByApplicationAsync(int appId)
	{
		// The id subquery is not executed on its own. It is embedded into the data set query
		// below, so one SQL statement returns each used data set once, with its data source,
		// untracked.
		var dataSetIds = _db.ApplicationDataSets
			.Where(x => x.ApplicationId == appId)
			.Select(x => x.DataSetId)
			.Distinct();

		return await _db.DataSets.Where(x => dataSetIds.Contains(x.Id))
			.Include(i => i.DataSource)
			.AsNoTracking()
			.ToArrayAsync();
	}

	public async Task<IEnumerable<Models.Directory>> GetApplicationsTreeAsync(ClaimsPrincipal user)
	{
		// Personal directories are excluded before the access filter, so they never appear in the
		// tree, even for their owner.
		var directoriesQuery = _db.Directories
			.Where(d => d.DirectoryType != DirectoryType.Personal);

		directoriesQuery = await _resourceService.GetAccessibleResources(
			user,
			ResourceType.Directory,
			directoriesQuery,
			ZaldeTecOperations.Read);

		var directories = await directoriesQuery
			.AsNoTracking()
			.ToListAsync();

		// With no readable directories the empty list is returned, and no application query runs.
		if (!directories.Any())
		{
			return directories;
		}

		// Applications are joined to the same access-filtered directory query. An application in a
		// directory the user cannot read is therefore left out even if the application itself is
		// readable.
		var appsQuery = _db.Applications.Join(
				directoriesQuery,
				application => application.DirectoryId,
				directory => directory.Id,
				(application, directory) => application);

		appsQuery = await _resourceService.GetAccessibleResources(
			user,
			ResourceType.Application,
			appsQuery,
			ZaldeTecOperations.Read);

		var apps = await appsQuery.AsNoTracking().ToListAsync();

		// The applications are grouped into their directories in memory. A readable directory with
		// no readable applications gets an empty list rather than null.
		foreach (var directory in directories)
			directory.Applications = apps.Where(x => x.DirectoryId == directory.Id).ToList();

		return directories;
	}

	/// <summary>
	/// Получить аналитику по аналитики по id.
	/// </summary>
	/// <param name="applicationId">Id аналитики.</param>
	public async Task<IOperationResult<Application>> GetApplicationByIdAsync(int applicationId,
		CancellationToken cToken = default)
	{
		try
		{
			// A missing row still produces a success result with a null value, so callers must
			// check the value itself. Only an exception from the query produces an error result.
			var application = await _db.Applications
				.FirstOrDefaultAsync(x => x.Id == applicationId, cancellationToken: cToken);

			return OperationResult.Success(application);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				$"from: {nameof(GetApplicationByIdAsync)}. ApplicationId: {applicationId}. Ошибка при получении аналитики по Id");
			return OperationResult.Error<Application>(ex);
		}
	}

	/// <summary>
	/// Получить аналитику по аналитики по id.
	/// </summary>
	/// <param name="applicationId">Id аналитики.</param>
	public async Task<IOperationResult<Application>> GetApplicationByIdAsync(Guid applicationId,
		CancellationToken cToken = default)
	{
		try
		{
			// Same lookup as the integer overload but by the public Guid. Not finding a row is
			// again a success carrying null.
			var application = await _db.Applications
				.FirstOrDefaultAsync(x => x.Guid == applicationId, cancellationToken: cToken);

			return OperationResult.Success(application);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex,
				$"from: {nameof(GetApplicationByIdAsync)}. ApplicationId: {applicationId}. Ошибка при получении аналитики по Id");
			return OperationResult.Error<Application>(ex);
		}
	}

	/// <summary>
	/// Метод для удаления аналитики по id.
	/// </summary>
	/// <param name="applicationId">Id аналитики.</param>
	public Task<IOperationResult> DeleteApplicationAsync(Guid applicationId, CancellationToken cToken = default)
	{
		return _appDeleter.DeleteApplicationAsync(applicationId, cToken);
	}

	private async Task<IOperationResult> DeleteRelatedDbEntitiesAsync(int applicationId,
		CancellationToken cToken = default)
	{
		// Other applications are treated as related when they have a UserId and their name starts
		// with this application's name cut at " clone". These related applications can take over
		// rows in ClkhsTablesWriter at the end of the method.
		const string cloneSuffix = " clone";

		var app = await _db.Applications.FirstAsync(app => app.Id == applicationId);
		var existingApps = _db.Applications
			.Where(a =>
				a.UserId != null
				&& a.Name.StartsWith(app.Name.RemoveAtFromString(app.Name.IndexOf(cloneSuffix)))
				&& a.Id != applicationId)
			.Include(a => a.Dashboards)
			.Include(a => a.ApplicationDataSets)
			.ToList();

		// The delete statements run straight against the database, in this order: child rows tied
		// to root or expression rows first, then the remaining rows of each table. Expressions are
		// removed last, after everything that refers to them is gone.
		await _db.SectionAccessTables
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		// Filters of this application that are the expression root of some other filter row go
		// first. The plain delete of all of the application's filters follows below.
		await _db.DataSetFilters
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.DataSetFilters, dsf2 => dsf2.Id, df => df.ExpressionFilterRootId, (df, dsf2) => df)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.DataSetFilters
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.DataSetFilters
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		await _db.ConditionalDisplays
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ConditionalDisplays, cd => cd.DashboardItemContentId, dic => dic.DashboardItemContentId,
				(cd, dic) => cd)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalDisplays
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ConditionalDisplays, cd => cd.RootId, cd2 => cd2.Id, (cd, cd2) => cd)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalDisplays
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalDisplays
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		await _db.ConditionalFormats
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ConditionalFormats, cf => cf.DashboardItemContentId, dic => dic.DashboardItemContentId,
				(cf, dic) => cf)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalFormats
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ConditionalFormats, cf => cf.RootId, cf2 => cf2.Id, (cf, cf2) => cf)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalFormats
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.ConditionalFormats
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		await _db.UserFilters
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.UserFilters, uf => uf.RootId, uf2 => uf2.Id, (df, uf2) => df)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.UserFilters
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.ModifyExpressions, uf => uf.Id, me => me.Id, (uf, me) => uf)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _db.UserFilters
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		// The application's expression references that point to an existing expression are deleted
		// first, then all remaining references of the application.
		await _expressionApplicationReferenceRepository
			.GetManyByApplicationId(applicationId)
			.Join(_db.ModifyExpressions, ear => ear.ModifyExpressionId, me => me.Id, (ear, me) => ear)
			.Distinct()
			.ExecuteDeleteAsync(cToken);
		await _expressionApplicationReferenceRepository
			.GetManyByApplicationId(applicationId)
			.ExecuteDeleteAsync(cToken);

		// The dashboard contents are removed before the dashboard items themselves.
		await _db.DashboardItemContents.Include(x => x.DashboardItem)
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		// Items that have a parent item are deleted before the rest of the application's items.
		await _db.DashboardItems
			.Where(x => x.ApplicationId == applicationId)
			.Join(_db.DashboardItems, di => di.DashboardItemId, di2 => di2.Id, (di, di2) => di)
			.Distinct()
			.ExecuteDeleteAsync(cToken);

		await _db.DashboardItems
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		await _db.ApplicationDataSources
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		await _db.ApplicationDataSets
			.Where(x => x.ApplicationId == applicationId)
			.ExecuteDeleteAsync(cToken);

		// By this point this application's expression references are already gone, so the first
		// set in the union is empty. The statement removes every expression that no data set
		// filter, conditional display, conditional format, user filter or dashboard item still
		// uses, not only this application's expressions.
		await _db.ModifyExpressions
			.Where(t =>
				!_db.ExpressionApplicationReferences
					.Where(ear => ear.ApplicationId == applicationId)
					.Select(x => x.ModifyExpressionId)
					.Union(_db.DataSetFilters.Select(x => x.ModifyExpressionId))
					.Union(_db.ConditionalDisplays.Select(x => x.ModifyExpressionId))
					.Union(_db.ConditionalFormats.Select(x => x.ModifyExpressionId))
					.Union(_db.UserFilters.Select(x => x.ModifyExpressionId))
					.Union(_db.DashboardItems.Select(x => x.ModifyExpressionId))
					.Contains(t.Id)
			)
			.ExecuteDeleteAsync(cToken);

		// When no related application exists, all of this application's ClkhsTablesWriter rows are
		// deleted outright with a direct SQL delete.
		if (!existingApps.Any())
		{
			await _db.ClkhsTablesWriter.Where(x => x.ApplicationId == applicationId).ExecuteDeleteAsync(cToken);
		}
		else
		{
			// These rows are loaded as tracked entities. The changes made to them below, either a
			// removal or a new ApplicationId, reach the database only on a later SaveChangesAsync.
			var disownedRows = await _db.ClkhsTablesWriter
				.Where(x => x.ApplicationId == applicationId)
				.ToListAsync(cToken);

			foreach (var row in disownedRows)
			{
				int otherAppId = -1;
				// A row is handed to the first related application that uses the same data set.
				// For example, a row for data set 12 moves to application 40 if 40 links data set
				// 12. If no related application links it, otherIndex stays -1 and the row is
				// removed.
				foreach (var a in existingApps)
				{
					if (a.ApplicationDataSets.Any(x => x.DataSetId == row.DataSetId))
					{
						otherAppId = a.Id;
						break;
					}
				}

				if (otherAppId < 0)
				{
					_db.ClkhsTablesWriter.Remove(row);
				}
				else
				{
					row.ApplicationId = otherAppId;
				}
			}
		}

		return OperationResult.Success();
	}

	public async Task<IOperationResult> BulkDeleteApplicationsAsync(IList<Guid> applicationIds,
		CancellationToken cToken = default)
	{
		// This local function receives integer application Ids. It is used only through the
		// transactional call at the end of the method, so all of its deletes share one
		// transaction.
		async Task<IOperationResult> BulkDeleteRelatedEntitiesAsync(IEnumerable<int> applicationIds,
			CancellationToken cToken = default)
		{
			const string cloneSuffix = " clone";

			// The other applications loaded here are those with a null UserId that are not
			// themselves being deleted.
			var existingApps = _db.Applications
				.Where(app =>
					app.UserId == null
					&& !applicationIds.Contains(app.Id))
				.ToList();

			// Each ClkhsTablesWriter row of the deleted applications goes to the first remaining
			// application that matches the name filter and links the row's data set. The Id -1 of
			// the fallback object means no match, and then the row is removed.
			var disownedConnRows = await _db.ClkhsTablesWriter
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ToListAsync(cToken);

			foreach (var row in disownedConnRows)
			{
				int otherAppId = existingApps
					.Where(a => a.Name.StartsWith(string.Concat(a.Name.AsSpan(0, a.Name.IndexOf(cloneSuffix)),
						cloneSuffix)))
					.FirstOrDefault(a => a.ApplicationDataSets.Any(x => x.DataSetId == row.DataSetId),
						new Application() { Id = -1 }).Id;

				if (otherAppId < 0)
				{
					_db.ClkhsTablesWriter.Remove(row);
				}
				else
				{
					row.ApplicationId = otherAppId;
				}
			}

			// Dashboard items that have a parent item are loaded and marked for removal on the
			// tracked context. The set-based deletes below run immediately and do not wait for a
			// save.
			var dashboards = await _db.DashboardItems
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.DashboardItems, di => di.DashboardItemId, di2 => di2.Id, (di, di2) => di)
				.Distinct()
				.ToListAsync(cToken);
			_db.DashboardItems.RemoveRange(dashboards);

			await _db.DashboardItemContents.Include(x => x.DashboardItem)
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.DashboardItems
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.ApplicationDataSources
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.ApplicationDataSets
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _expressionApplicationReferenceRepository.GetManyByApplicationIds(applicationIds)
				.Join(_db.ModifyExpressions, ear => ear.ModifyExpressionId, me => me.Id, (ear, me) => ear)
				.Distinct()
				.ExecuteDeleteAsync(cToken);

			await _expressionApplicationReferenceRepository.GetManyByApplicationIds(applicationIds)
				.ExecuteDeleteAsync(cToken);

			await _db.SectionAccessTables
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.DataSetFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.DataSetFilters, dsf2 => dsf2.Id, df => df.ExpressionFilterRootId, (df, dsf2) => df)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.DataSetFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.DataSetFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.ConditionalDisplays
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ConditionalDisplays, cd => cd.DashboardItemContentId, dic => dic.DashboardItemContentId,
					(cd, dic) => cd)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalDisplays
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ConditionalDisplays, cd => cd.RootId, cd2 => cd2.Id, (cd, cd2) => cd)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalDisplays
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalDisplays
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.ConditionalFormats
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ConditionalFormats, cf => cf.DashboardItemContentId, dic => dic.DashboardItemContentId,
					(cf, dic) => cf)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalFormats
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ConditionalFormats, cf => cf.RootId, cf2 => cf2.Id, (cf, cf2) => cf)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalFormats
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ModifyExpressions, df => df.Id, me => me.Id, (df, me) => df)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.ConditionalFormats
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			await _db.UserFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.UserFilters, uf => uf.RootId, uf2 => uf2.Id, (df, uf2) => df)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.UserFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.Join(_db.ModifyExpressions, uf => uf.Id, me => me.Id, (uf, me) => uf)
				.Distinct()
				.ExecuteDeleteAsync(cToken);
			await _db.UserFilters
				.Where(x => applicationIds.Contains(x.ApplicationId))
				.ExecuteDeleteAsync(cToken);

			// Same orphan sweep as in single deletion. After the references of these applications
			// are removed, any expression left unused by filters, displays, formats, user filters
			// or dashboard items is deleted.
			await _db.ModifyExpressions
				.Where(t =>
					!_db.ExpressionApplicationReferences
						.Where(ear => applicationIds.Contains(ear.ApplicationId))
						.Select(x => x.ModifyExpressionId)
						.Union(_db.DataSetFilters.Select(x => x.ModifyExpressionId))
						.Union(_db.ConditionalDisplays.Select(x => x.ModifyExpressionId))
						.Union(_db.ConditionalFormats.Select(x => x.ModifyExpressionId))
						.Union(_db.UserFilters.Select(x => x.ModifyExpressionId))
						.Union(_db.DashboardItems.Select(x => x.ModifyExpressionId))
						.Contains(t.Id)
				)
				.ExecuteDeleteAsync(cToken);

			return OperationResult.Success();
		}

		// Guids are turned into a deferred query of integer Ids. Each Contains in the local
		// function then becomes a subquery over this id query rather than an in-memory list.
		return await _transactionManager.TransactionalCallAsync((_, _) => BulkDeleteRelatedEntitiesAsync(
				_db.Applications.Where(a => applicationIds.Any(id => id == a.Guid)).Select(a => a.Id), cToken),
			cToken);
	}

	public async Task<IOperationResult<Application>> UpdateApplicationInfoAsync(Guid applicationId, string newName,
		string? newDescription, string modifierUserId)
	{
		// Only an exactly empty name is replaced by "A". A name made of spaces is kept as it is.
		if (newName.Equals(string.Empty))
		{
			newName = "A";
		}

		// A row whose ChangeDate is not the Unix epoch is preferred. If none exists for this Guid,
		// the first row with the Guid is taken, whatever its ChangeDate.
		var application = await _db.Applications.FirstOrDefaultAsync(app => app.Guid == applicationId
		                                                                    && app.ChangeDate !=
		                                                                    DateTime.UnixEpoch.ToUniversalTime())
		                  ?? await _db.Applications.FirstOrDefaultAsync(app => app.Guid == applicationId);

		if (application is null)
		{
			return OperationResult.Error<Application>("Эта аналитика не найдена, просим проверить его доступность.");
		}

		// Applications with a UserId are per-user copies. Renaming them is refused with a NotFound
		// result, and nothing is saved.
		if (application.UserId is not null)
		{
			return OperationResult.NotFound<Application>(
				"Эта аналитика является копией, создаваемой для пользовтеля. Нельзя менять ее имя и описание");
		}

		application.ChangedBy = modifierUserId;
		application.ChangeDate = DateTime.UtcNow.TrimMilliseconds();
		application.Name = newName;
		application.Description = newDescription;

		// The name must be unique within the same directory, ignoring this application. Rows with
		// an epoch ChangeDate count only when their UserId is null. For example, another
		// application named "Q1" in directory 5 with a real ChangeDate blocks renaming to "Q1"
		// there.
		if (await _db.Applications.AnyAsync(app =>
			    app.Name == newName && app.Guid != applicationId // проверка на имя

		                            && app.DirectoryId ==
		                            application.DirectoryId // проверка на принадлежность директории
		                            && (app.ChangeDate !=
		                                DateTime.UnixEpoch.ToUniversalTime() // исключить дубликаты
		                                || app.UserId == null)))
		{
			return OperationResult.Error<Application>("Аналитика с таким именем уже существует в данной директории");
		}

		_ = await _db.SaveChangesAsync();

		return OperationResult.Success(application);
	}

	public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Application application,
		ResourceModifierViewModel accessModifiers, CancellationToken cToken = default)
	{
		// The view settings row is read untracked, together with its selected theme. The logo,
		// background and theme name are passed to the export model, and the remaining view fields
		// are filled in by FilleViewPropFields.
		var viewSettingsAndUrl
			= await _db.ApplicationViewSettings
				.Include(x => x.SelectedTheme)
				.AsNoTracking()
				.FirstOrDefaultAsync(x => x.ApplicationId == application.Id, cancellationToken: cToken);
		return new ApplicationInfoExportViewModel(application,
				accessModifiers,
				viewSettingsAndUrl.ExtensionLogo,
				viewSettingsAndUrl.ExtentionBackground,
				viewSettingsAndUrl.SelectedTheme?.Name
			)
			.FilleViewPropFields(viewSettingsAndUrl);
	}

	private static List<ChangedParameterRecord> GetChangeParameters(Application sourceApplication,
		ApplicationRelatedDataViewModel applicationParameters)
	{
		ArgumentNullException.ThrowIfNull(sourceApplication);
		ArgumentNullException.ThrowIfNull(applicationParameters);

		// Each entry is a key with its old and new value, compared as strings. Data set lists are
		// joined in order, so old "1, 2" against new "2, 1" counts as a change. DatasourceId 5
		// changed to 7 produces the record ("DatasourceId", "5", "7").
		var parametersList = new List<(string, string?, string?)>()
		{
			("DatasourceId", sourceApplication.DatasourceId.ToString(), applicationParameters.DatasourceId.ToString()),
			("ApplicationDataSources", string.Join(", ", sourceApplication.ApplicationDataSources?.Select(x => x.DataSourceId.ToString())), string.Join(", ", applicationParameters.DataSources)),
			("ApplicationDataSets", string.Join(", ", sourceApplication.ApplicationDataSets?.Select(x => x.DataSetId.ToString())), string.Join(", ", applicationParameters.DataSets))
		};
		List<ChangedParameterRecord> changedParameters = new();
		foreach ((string key, string? sourceValue, string? updatedValue) in parametersList)
		{
			if (sourceValue != updatedValue)
			{
				changedParameters.Add(new(key, sourceValue, updatedValue));
			}
		}

		return changedParameters;
	}

	private async Task<bool> ValidateRelatedDataSetsAsync(int applicationId, int[] dataSetsIds,
		CancellationToken cToken = default)
	{
		// An empty data set list always passes.
		if (dataSetsIds.Length == 0)
			return true;

		DataSet[] dataSets =
			await _db.DataSets.Include(x => x.DataSource).Where(x => dataSetsIds.Contains(x.Id)).ToArrayAsync(cToken);
		// UseDwh is worked out for each data set. If both true and false occur, the set mixes
		// storage types and is rejected.
		bool[] variants = dataSets.Select(x => _dwhService.UseDwh(x)).Distinct().ToArray();
		if (variants.Length > 1)
			return false;

		bool useDwh = variants[0];
		// The application counts as having security rules when the section access table service
		// finds an entry for it. In that case the data sets are accepted only when they use the
		// DWH.
		bool isSecurityRuleSet =
			(await _sectionAccessTablesService.GetAsync(applicationId, cToken)).IsSuccess;

		if (isSecurityRuleSet)
			return useDwh;

		// Without security rules, DWH data sets always pass. Otherwise all data sets must come
		// from one data source: sources {3, 3} give a count of 1 and pass, while {3, 4} give 2 and
		// fail.
		return useDwh || dataSets.Select(x => x.DataSourceId).Distinct().Take(2).Count() == 1;
	}

	public async Task<IOperationResult> SaveApplicationRelatedDataAsync(
		Application sourceApplication,
		ApplicationRelatedDataViewModel applicationParameters,
		CancellationToken cToken = default )
	{
		var changedParameters = GetChangeParameters(
			sourceApplication: sourceApplication,
			applicationParameters: applicationParameters);

		// With nothing changed, the method returns success without validating, saving or
		// recalculating anything.
		if (changedParameters.Count == 0)
			return OperationResult.Success();

		if (!(await ValidateRelatedDataSetsAsync(sourceApplication.Id, applicationParameters.DataSets, cToken)))
			return OperationResult.Error(
				$"Отменено. Попытка объединения и расчета данных из разных типов хранилищ {nameof(ValidateRelatedDataSetsAsync)}.");
		// The source links and available fields are rebuilt first. Only then are the new
		// parameters copied onto the application and the data source list replaced with one link
		// per requested id.
		await UpdateApplicationRelateDataAsync();

		sourceApplication.Copy(applicationParameters);
		sourceApplication.ApplicationDataSources = applicationParameters.DataSources
			.Select(x => new ApplicationDataSource() { DataSourceId = x }).ToList();

		await _db.SaveChangesAsync(cToken);

		//Эта функция выполняется перед UpdateApplicationRelateDataAsync, 
		//поэтому в clickhouse в этот момент времени записи из ApplicationDataSets еще находятся в старой таблице
		//и заносятся в историю,
		//а после UpdateApplicationRelateDataAsync в clickhouse, в ClkhsTablesWriter, лежат уже поля из новой таблицы,
		//и заносятся в текущие записи.
		await ApplyDifferencesToHistoryRecords(sourceApplication, applicationParameters, cToken);

		await SaveChangeToDwhAsync(sourceApplication.Id, cToken);

		return OperationResult.Success();

		// The order of calls matters here: application formats, then base formats, then
		// application formats again, then application data. All of them use sourceApplication.Id
		// rather than the parameter.
		async Task SaveChangeToDwhAsync(int applicationId, CancellationToken cToken = default)
		{
			await _dwhService.CalculateApplicationFormatsAsync(sourceApplication.Id);
			await _dwhService.CalculateBaseformatsByApplicationIdAsync(sourceApplication.Id);
			await _dwhService.CalculateApplicationFormatsAsync(sourceApplication.Id);
			await _dwhService.CalculateApplicationDataAsync(sourceApplication.Id);
		}

		async Task UpdateApplicationRelateDataAsync()
		{
			// The current link rows are loaded as tracked entities, and this list is then cleared
			// and rebuilt in memory from the data set and source relations.
			var appDataSource = await _db.ApplicationDataSources
				.Where(x => x.ApplicationId == sourceApplication.Id)
				.ToListAsync(cToken);
			var tmpAppData = await _dataHandlersService.GetLinkedAppData(appDataSource);

			// Only data sets already linked to the application and still requested are processed.
			// For example, linked {1, 2, 3} with a request of {2, 3, 4} gives {2, 3}.
			var dataSetIdsToLoad = sourceApplication.ApplicationDataSets
				.Select(x => x.DataSetId)
				.Where(x => applicationParameters.DataSets.Contains(x))
				.ToArray();
			appDataSource.Clear();
			// For each kept data set, relations for the main source come first, then those for the
			// other requested sources. A source is added once, when the relation's data set is
			// also kept and the source is not in the list yet.
			foreach (var dsId in dataSetIdsToLoad)
			{
				var relationsForDs = LoadDataSetSourceRelation(dsId, applicationParameters.DatasourceId, applicationParameters.DataSources);
				foreach (var relation in relationsForDs)
				{
					if (dataSetIdsToLoad.Contains(relation.DataSetId) &&
					    appDataSource.All(x => x.DataSourceId != relation.DataSourceId))
					{
						appDataSource.Add(new ApplicationDataSource
						{
							DataSourceId = relation.DataSourceId
						});
					}
				}
			}

			// Returns the source ids related to one data set, keeping only relations whose data
			// set is among the kept ones. It is used below to skip sources that have no relation.
			List<int> funcLoadDataSetSourceRelations(int dataSetId)
				=> LoadDataSetSourceRelation(dataSetId, applicationParameters.DatasourceId, applicationParameters.DataSources)
					.Where(x => dataSetIdsToLoad.Contains(x.DataSetId))
					.Select(x => x.DataSourceId)
					.ToList();

			// The main data source is always added, even when no relation refers to it.
			if (appDataSource.All(x => x.DataSourceId != applicationParameters.DatasourceId))
			{
				appDataSource.Add(new ApplicationDataSource
				{
					DataSourceId = applicationParameters.DatasourceId
				});
			}

			sourceApplication.ApplicationDataSources
				.RemoveAll(x => !applicationParameters.DataSources.Contains(x.DataSourceId)); // удаляем лишние

			sourceApplication.ApplicationDataSources = appDataSource; // заменяем гарантированно все датасорсы для сета

			var dataSetIds = new List<int>();
			// For each requested calendar data set, its fields are deleted. Its expressions are
			// deleted too, when they are not compiled and not referenced by another application's
			// expression references or by any filter, display, format, user filter or dashboard
			// item.
			var calendarDataSets = _db.DataSets
				.Where(x => applicationParameters.DataSets.Contains(x.Id) && x.Type == EtlTableType.Calendar).ToList();
			foreach (var dataSet in calendarDataSets)
			{
				await _db.DataSetFields.Include(x => x.Settings).Where(x => x.DataSetId == dataSet.Id)
					.ExecuteDeleteAsync(cToken);
				await _db.ModifyExpressions
					.Where(t => !_db.CompiledModifyExpressions
						.Select(x => x.ModifyExpressionId)
						.Contains(t.Id)
						&& !_db.ExpressionApplicationReferences
							.Where(ear => ear.ApplicationId != sourceApplication.Id)
							.Select(x => x.ModifyExpressionId)
							.Union(_db.DataSetFilters
								.Select(x => x.ModifyExpressionId))
							.Union(_db.ConditionalDisplays
								.Select(x => x.ModifyExpressionId))
							.Union(_db.ConditionalFormats
								.Select(x => x.ModifyExpressionId))
							.Union(_db.UserFilters
								.Select(x => x.ModifyExpressionId))
							.Union(_db.DashboardItems
								.Select(x => x.ModifyExpressionId))
							.Contains(t.Id)
						&& t.DataSetId == dataSet.Id)
					.ExecuteDeleteAsync(cToken);
			}

			// Except is lazy, so this sequence is worked out again each time it is enumerated
			// below. It holds the kept data sets without the calendar ones.
			var loadedDataSets = dataSetIdsToLoad.Except(calendarDataSets.Select(x => x.Id));
			try
			{
				foreach (var dsItem in loadedDataSets)
				{
					// For each non-calendar data set, only requested sources that have a relation
					// to it are visited. A missing data set or a load state outside
					// ReadyLoadStates skips that pair.
					var usedDataSources = new HashSet<int>(funcLoadDataSetSourceRelations(dsItem));
					foreach (var dataSourceId in applicationParameters.DataSources)
					{
						if (!usedDataSources.Contains(dataSourceId))
						{
							continue;
						}

						var dataSet = await _db.DataSets
							.AsNoTracking()
							.FirstOrDefaultAsync(x => x.Id == dsItem, cancellationToken: cToken);
						if (dataSet is null)
						{
							_logger.LogError(
								$"Не найден датасет для загрузки. {nameof(dsItem)}" +
								$" = {dsItem} {nameof(usedDataSources)} = {string.Join(",", usedDataSources)}. {nameof(dataSourceId)} = {dataSourceId}");
							continue;
						}

						var state = (await _dataSetsService.GetCheckAvailableFieldsStateAsync(sourceApplication.Id,
							dataSet.Id,
							dataSourceId))?.LoadState;

						if (!Constants.ReadyLoadStates.Contains((LoadCheckStateType)state))
						{
							continue;
						}

						// A failed field load is only logged, and the loop goes on with the next
						// source.
						var fieldsRes =
							await _dataHandlersService.GetDataSetAvailableFieldsAsync(
								new AppDataForAppModelLoadingRequest(sourceApplication.Id, dsItem, dataSourceId), appDataSource, dataSet);

						if (!fieldsRes.IsSuccess)
						{
							_logger.LogWarning($"from: {nameof(UpdateApplicationAsync)}. " +
							                   $"AppId: {sourceApplication.Id}. " +
							                   $"Не удалось загрузить информацию о наборе данных {dsItem} из источника данных {dataSourceId}." +
							                   $"Сообщение об ошибке: {fieldsRes.Error}");
						}
						else if (((Models.DataSource)calendarDataSets.Find(x => x.Id == dsItem)?.DataSource)?.Type == DataSourceType.Csv)
						{
							break; // Нет смысла проверять запись доступности полей из других источников, когда этот архив
						}
					}
				}
			}
			catch (NullReferenceException e)
			{
				_logger.LogWarning(e, $"from: {nameof(UpdateApplicationAsync)}. " +
				                      $"AppId: {sourceApplication.Id}. " +
				                      $"Ошибка при загрузке информации о наборах данных: {string.Join(",", loadedDataSets)}." +
				                      $"Вместо датасорца в целевой аналитике выставлен параметр {nameof(applicationParameters.DatasourceId)} равный {applicationParameters.DatasourceId}." +
				                      $"Датасорсы {nameof(applicationParameters.DataSources)} = {string.Join(",", applicationParameters.DataSources)}");
				try
				{
					var dataSources = new[] { new Models.DataSource { Id = applicationParameters.DatasourceId } }
						.Concat(applicationParameters.DataSources
							.Where(x => x != applicationParameters.DatasourceId)
							.Select(x => new Models.DataSource { Id = x })
							);
					foreach (var dataSourceId in dataSources)
					{
						foreach (var dsItem in loadedDataSets)
						{
							var state = (await _dataSetsService.GetCheckAvailableFieldsStateAsync(
								sourceApplication.Id,
								dsItem, dataSourceId.Id))?.LoadState;

							if (!Constants.ReadyLoadStates.Contains((LoadCheckStateType)state))
							{
								continue;
							}

							var fieldsRes =
								await _dataHandlersService.GetDataSetAvailableFieldsAsync(
									new AppDataForAppModelLoadingRequest(sourceApplication.Id, dsItem, dataSourceId.Id), appDataSource);

							if (!fieldsRes.IsSuccess)
							{
								_logger.LogWarning($"from: {nameof(UpdateApplicationAsync)}. " +
								                   $"AppId: {sourceApplication.Id}. " +
								                   $"Не удалось загрузить информацию о наборе данных {dsItem} из источника данных {dataSourceId.Id}." +
								                   $"Сообщение об ошибке: {fieldsRes.Error}");
							}
						}
					}
				}
				catch (NullReferenceException e1)
				{
					_logger.LogWarning(e, $"from: {nameof(UpdateApplicationAsync)}. " +
					                      $"AppId: {sourceApplication.Id}. " +
					                      $"Ошибка при загрузке информации о наборах данных: {string.Join(",", loadedDataSets)}." +
					                      $"Вместо датасорца в целевой аналитике выставлен параметр {nameof(applicationParameters.DatasourceId)} равный {applicationParameters.DatasourceId}." +
					                      $"Датасорсы {nameof(applicationParameters.DataSources)} = {string.Join(",", applicationParameters.DataSources)}");
				}
			}

			// The application's data set links are replaced with the loaded data sets that have at
			// least one Field row. A data set whose fields never loaded drops out of the list.
			dataSetIds.AddRange(await _db.Fields.Where(x => loadedDataSets.Contains(x.DataSetId))
				.Select(x => x.DataSetId)
				.Distinct()
				.ToListAsync(cToken));

			sourceApplication.ApplicationDataSets = dataSetIds.Select(x => new ApplicationDataSet { DataSetId = x })
				.ToList();
			// This query reads the application's calendar data set links as they are stored in the
			// database, since the save comes only further down.
			var ds = _db.ApplicationDataSets.Where(x => x.ApplicationId == sourceApplication.Id &&
			                                            x.DataSet.Type == EtlTableType.Calendar).ToList();
			foreach (var calendarDataSet in ds)
			{
				// For each calendar data set, the data source returned by the calendar relation is
				// added to the application's sources when the list does not contain it yet.
				var calendarDatasourceRelation = _dataSetsService
					.GetCalendarDataset(sourceApplication.Id, calendarDataSet.DataSetId);
				if (calendarDatasourceRelation.IsSuccess)
				{
					var toAdd = new ApplicationDataSource
					{
						DataSourceId = calendarDatasourceRelation.Result.DataSourceId
					};
					if (!sourceApplication.ApplicationDataSources.Contains(toAdd))
					{
						sourceApplication.ApplicationDataSources.Add(toAdd);
					}
				}
			}

			// The rebuilt links are saved before UpdateLoadedDataSourcesAsync receives the
			// in-memory source list.
			await _db.SaveChangesAsync(cToken);

			await UpdateLoadedDataSourcesAsync(appDataSource);
		}

		IReadOnlyCollection<DataSetSourceRelation> LoadDataSetSourceRelation(int dataSetId, int datasourceId, int[] dataSourceIds)
		{
			// Relations for the main source come first. Each other requested source then gets its
			// own query, so a source id listed twice adds its relations twice.
			var result = new List<DataSetSourceRelation>();
			result.AddRange(_db.DataSetSourceRelations
				.Where(x => x.DataSetId == dataSetId && x.DataSourceId == datasourceId)
				.ToList());
			foreach (var dataSource in dataSourceIds.Where(x => x != datasourceId))
				result.AddRange(_db.DataSetSourceRelations.Where(x => x.DataSetId == dataSetId && x.DataSourceId == dataSource)
					.ToList());
			return result;
		}
	}

	#region Export

	public Task<IOperationResult<ExportedApplicationDataDto>> GetApplicationsExportDataAsync(
		Guid appId,
		bool needDataSourceExport,
		bool needSecurityRulesExport,
		ZaldeTecUser? user = null,
		ExportEnvironmentDto? environmentDto = null)
	{
		// Export is fully handed to AppExportModelCreator; this method only passes its arguments
		// along.
		return _appExportModelCreator.GetApplicationsExportDataAsync(appId, needDataSourceExport, needSecurityRulesExport, user, environmentDto);
	}

	[Obsolete("Метод пока что используется для спец апи. Вместо него использовать новый метод: GetApplicationsExportDataAsync")]
	public Task<IOperationResult<(ApplicationsExportViewModel exportViewModel, List<string> errorList)>> GetApplicationsExportDataAsync(
		Guid[] appIds,
		bool needDataSourceExport,
		bool needSecurityRulesExport)
	{
		return _appExportModelCreator.GetApplicationsExportDataAsync(appIds, needDataSourceExport, needSecurityRulesExport);
	}
	#endregion

	public async Task<IOperationResult<Application>> DuplicateApplicationAsync(DuplicatingApplicationViewModel model,
		string userId, bool isAdminApi, CancellationToken cToken = default)
	{
		const string maxName = "_max";

		// The new name is the source name cut at its first " clone", then the localized word for
		// "copy", then model.Name and the current local time in "G" format. A source ending in
		// "_max", in any letter case, keeps that ending: "Report_max" with model name "x" becomes
		// "Report_max copy x <time>_max".
		string GetNewName(Application sourceApp)
		{
			const string cloneSuffix = " clone";
			string newNameSuffix = $"{model.Name} {DateTime.Now:G}";

			if (sourceApp.Name.EndsWith(maxName, StringComparison.OrdinalIgnoreCase))
				newNameSuffix += maxName;

			int cloneIndex = sourceApp.Name.IndexOf(cloneSuffix);
			var baseName = cloneIndex < 0 ? sourceApp.Name.AsSpan() : sourceApp.Name.AsSpan(0, cloneIndex);

			return string.Concat(baseName, $" {"copy".Localize(_sharedLocalizer)} {newNameSuffix}");
		}

		async Task<(Application? app, Application dupApp)> GetApplicationsAsync(bool isAdminApi,
			CancellationToken cToken = default)
		{
			// The source is looked up in three stages: first the modified-info service, then a
			// shared row (null UserId) with a non-epoch ChangeDate, then any shared row with that
			// Id.
			var sourceApp = await _appModifiedInfoService.GetSourceAppAsync(model.AppId, cToken)
			                ?? await _db.Applications.Where(x => x.ChangeDate != DateTime.UnixEpoch.ToUniversalTime() && x.UserId == null && x.Id == model.AppId)
				                .FirstOrDefaultAsync(cToken)
			                ?? await _db.Applications.FirstOrDefaultAsync(x => x.Id == model.AppId && x.UserId == null, cToken);

			if (sourceApp is null)
			{
				_logger.LogError(
					$"from: {nameof(GetApplicationsAsync)}, id: {model.AppId}, user: {userId}. Аналитика не найдена");
				// A missing source, or missing read rights outside the admin API, gives (null,
				// null). The caller turns that into a plain error.
				return (null, null)!;
			}

			if (isAdminApi == false && await _restrictionsService.CheckReadingAccessAsync(ResourceType.Application, sourceApp.Id, userId) == false)
				return (null, null)!;

			// The copy starts as a mapped clone of the source. It then gets a new Guid, new
			// creation data, the current user as owner and creator, and an empty UserBag, so it
			// shares no identity with the source.
			var dupApp = _mapper.Map<Application>(sourceApp);
			dupApp.Name = GetNewName(sourceApp);
			dupApp.Directory = sourceApp.Directory;
			dupApp.CreateDate = DateTime.UtcNow.TrimMilliseconds();
			dupApp.CreatedBy = userId;
			dupApp.OwnerId = userId;
			dupApp.Guid = Guid.NewGuid();
			dupApp.IsExpanded = true;
			dupApp.UserBag = new();

			return (sourceApp, dupApp);
		}

		async Task<IOperationResult<Application>> CheckParamsAsync(bool isAdminApi,
			CancellationToken cToken = default)
		{
			// The user must still exist. Outside the admin API, the user must also have
			// modification rights on the target directory.
			var userResult = await _usersService.GetUserByIdAsync(userId);
			if (!userResult.IsSuccess)
			{
				_logger.LogError(
					$"from: {nameof(DuplicateApplicationAsync)}, id: {model.AppId}, user: {userId}. Пользователь не найден");
				return OperationResult.Error<Application>("Пользователь был удален.");
			}

			if (isAdminApi == false && await _restrictionsService.CheckModificationAccessAsync(ResourceType.Directory, model.DirectoryId, userId) == false)
				return OperationResult.Forbidden<Application>();

			// A success holding null only signals that the checks passed; the caller reads
			// IsSuccess and ignores the value.
			return OperationResult.Success(default(Application));
		}

		var checkResult = await CheckParamsAsync(isAdminApi, cToken);
		if (!checkResult.IsSuccess)
			return checkResult;

		var (sourceApp, dupApp) = await GetApplicationsAsync(isAdminApi, cToken);
		if (dupApp is null)
		{
			return OperationResult.Error<Application>();
		}

		// The copy moves to another directory only when the request names a different one, and
		// that directory must still exist.
		if (sourceApp!.DirectoryId != model.DirectoryId)
		{
			var dir = await _db.Directories.Include(x => x.Restrictions)
				.FirstOrDefaultAsync(x => x.Id == model.DirectoryId, cToken);
			if (dir is null)
			{
				return OperationResult.Error<Application>("Директория в которой вы хотите разместить " +
				                                           "копию аналитики, была удалена.");
			}

			dupApp.DirectoryId = dir.Id;
		}

		try
		{
			// New calendar fields are created first, because both the dashboard cloning and the
			// calendar duplication at the end take the same mapping.
			var newCalendarFields = await CreateCalendarFields(cToken);

			var dashboards = Enumerable.Empty<DashboardItem>();
			if (sourceApp.Dashboards is not null)
				foreach (var item in sourceApp.Dashboards)
					dashboards = dashboards.Append(await _dashboardItemRepositoryService
						.Clone(item, userId, sourceApp.Id, newCalendarFields));

			dupApp.Dashboards = dashboards.ToList();

			dupApp.ApplicationDataSets = DuplicateDataSets(sourceApp.ApplicationDataSets);
			await _db.Applications.AddAsync(dupApp, cToken);

			// After the view settings copy, the two variables are swapped. From here on, sourceApp
			// holds the new entity and dupApp the original, and every later step reads them in
			// that swapped sense.
			sourceApp.Copy(_mapper.Map<ApplicationViewSettings>(sourceApp.ViewSettings));
			var currentSoruceApp = sourceApp;
			sourceApp = dupApp;
			dupApp =
				currentSoruceApp;

			foreach (ApplicationDataSource? ds in sourceApp.ApplicationDataSources)
			{
				// A data source link is switched to model.DataSourceId only when a matching
				// relation exists whose handler data set belongs to that data source.
				var result = await _db.DataSetSourceRelations.Where(x =>
						x.DataSetId == ds.Id &&
						x.DataSourceId == ds.DataSourceId &&
						_db.DataSets
							.Any(d => d.Id == x.DataHandlerSettingId &&
							          d.DataSource != null &&
							          d.DataSourceId == model.DataSourceId))
					.FirstOrDefaultAsync(cToken);
				if (result is not null)
				{
					ds.DataSourceId = model.DataSourceId;
				}
			}

			// This save assigns the new application its database Id, which the raw SQL calls below
			// need.
			await _db.SaveChangesAsync(cToken);

			if (sourceApp.ViewSettings is not null)
			{
				var sourceSettings = await _db.ApplicationViewSettings.FirstOrDefaultAsync(x => x.ApplicationId == sourceApp.Id, cToken);

				// The navigation properties are cleared so that EF Core inserts only the copied
				// settings row. Otherwise it would also try to attach the source application or
				// its theme.
				var dupSettings = _mapper.Map<ApplicationViewSettings>(sourceSettings);
				dupSettings.ApplicationId = dupApp.Id;
				dupSettings.Application = null!;
				dupSettings.SelectedTheme = null;

				await _db.ApplicationViewSettings.AddAsync(dupSettings, cToken);

				// Two database functions copy the favourites and view settings between the two
				// application Ids, passed as Npgsql parameters in the order given.
				await _db.Database.ExecuteSqlRawAsync(
					"SELECT copy_favoriteascolumns_in_new_application(@sourceApp ,@dupApp)", new[]
					{
						new NpgsqlParameter("sourceApp", sourceApp.Id),
						new NpgsqlParameter("dupApp", dupApp.Id)
					}, cToken);
				await _db.Database.ExecuteSqlRawAsync(
					"SELECT application_viewsettings_duplicator(@sourceApp ,@dupApp)", new[]
					{
						new NpgsqlParameter("sourceApp", sourceApp.Id),
						new NpgsqlParameter("dupApp", dupApp.Id)
					}, cToken);
				await _db.SaveChangesAsync(cToken);
			}
			else
			{
				_logger.LogError($"from: {nameof(UpdateApplicationAsync)}. " +
				                 $"AppId: {model.AppId}. " +
				                 $"Не удалось продублировать аналитику " +
				                 $"Сообщение об ошибке: ");
			}

			// The DWH table type depends on IsDwhSource, and only format changes are requested.
			var tableDataSource = dupApp.IsDwhSource
				? DataSourceType.PostgreDwh
				: DataSourceType.Postgre;
			var dwhChanges = await _dwhService.GetDwhAppDatasetListAsync(dupApp.Id, tableDataSource, DwhChangeMode.Formats);

			if (dwhChanges.Any())
			{
				// The data set ids of the first change entry are intersected with the
				// application's data set links. The matching link rows are sent to the DWH service
				// before the links are removed and saved.
				var digitalChanges = dwhChanges.First().Item2;
				var removeDataSetIds = sourceApp.ApplicationDataSets.Select(x => x.DataSetId).Intersect(digitalChanges).ToList();
				var newDs = _db.ApplicationDataSets.Where(x => x.ApplicationId == dupApp.Id && removeDataSetIds.Contains(x.DataSetId)).ToList();
				await _dwhService.SaveChangeToDwhAsync(new(dupApp, newDs), tableDataSource, DwhChangeMode.Formats);
				_db.ApplicationDataSets.RemoveRange(dupApp.ApplicationDataSets);
				await _db.SaveChangesAsync(cToken);
			}

			// Calendar applications get their calendar data sets cloned as well, with the same
			// mapping of new calendar fields.
			if (sourceApp.IsCalendarApplication)
				await DuplicateCalendarAsync(sourceApp, dupApp, model, newCalendarFields);

			return OperationResult.Success(dupApp);
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				$"from {nameof(DuplicateApplicationAsync)}, id: {model.AppId}, user: {userId}."
			);

			return OperationResult.Error<Application>(ex);
		}
	}

	private async Task DuplicateCalendarAsync(Application sourceApplication, Application duplicatedApplication,
		DuplicatingApplicationViewModel model, Dictionary<int, DataSetField> newCalendarFields)
	{
		// The links' DataSet navigation must already be loaded here, because the filter reads its
		// Type in memory.
		var ds = sourceApplication.ApplicationDataSets.Where(x => x.DataSet.Type == EtlTableType.Calendar).ToList();
		// The cloned calendar links are appended to the target application and saved at once with
		// a separate SaveChangesAsync.
		var newDs = await CloneCalendarAsync(model.UserId, duplicatedApplication.Id, ds, newCalendarFields);
		duplicatedApplication.ApplicationDataSets.AddRange(newDs);
		await _db.SaveChangesAsync();
	}
}
