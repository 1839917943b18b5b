/*
 * Creates applications and builds their export view models from injected repositories and
 * services, with no shared mutable state. CreateApplicationAsync builds an Application from a view
 * model, checks that its directory exists and that the user may create it, saves it, and writes an
 * audit record on each early failure and on success. CreateApplicationInfoViewModelAsync chooses a
 * data source and copies application fields into the export model.
 */
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Implementation.Applications;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.ApplicationServices;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels;
using ZaldeTec.Repositories.Interfaces.Directory;

namespace ZaldeTec.Services.ApplicationServices;

public sealed class ApplicationCreater : IApplicationCreater
{
	private readonly IAuditService _auditService;
	private readonly IDwhService _dwhService;
	private readonly IAccessCheckerFacade _accessCheckerFacade;
	private readonly IApplicationDataSetRepository _applicationDataSetRepository;
	private readonly IApplicationRepository _appRepo;
	private readonly IDataSourceService _dataSourceService;
	private readonly IDirectoryRepository _directoryRepository;

	public ApplicationCreater(
		IAuditService auditService, 
		IDwhService dwhService, 
		IAccessCheckerFacade accessCheckerFacade, 
		IApplicationDataSetRepository applicationDataSetRepository, 
		IApplicationRepository appRepo, 
		IDataSourceService dataSourceService, IDirectoryRepository directoryRepository)
	{
		_auditService = auditService;
		_dwhService = dwhService;
		_accessCheckerFacade = accessCheckerFacade;
		_applicationDataSetRepository = applicationDataSetRepository;
		_appRepo = appRepo;
		_dataSourceService = dataSourceService;
		this._directoryRepository = directoryRepository;
	}

	public async Task<ApplicationInfoExportViewModel> CreateApplicationInfoViewModelAsync(Application application, ResourceModifierViewModel accessModifiers, CancellationToken cToken = default)
	{
		var applicationDataSetOperationResult = await _applicationDataSetRepository.GetAllWhereAsync(
			new ApplicationDataSetRepositoryFilter()
			{
				ApplicationId = new PropertyFilter<int>() { Equal=application.Id},
				IsDataSetDirect = new PropertyFilter<bool>() { Equal=false},
			}, cToken);

		DataSource dataSource;
		// A failed lookup is treated the same as an empty one, so both fall back to the data
		// source found by application id. The read-and-write DWH source is used only when at least
		// one non-direct data set exists.
		if (applicationDataSetOperationResult.Status == StatusOperation.Success && applicationDataSetOperationResult.Result.Count > 0) 
		{
			dataSource = await _dwhService.GetDwhReadAndWriteAsync(cToken);
		}
		else
		{
			dataSource = await _dataSourceService.GetDataSourceByApplicationIdAsync(application.Id, cToken);
		}


		// A null data source gives DatasourceId 0 and a null DatasourceName rather than an
		// exception.
		return new()
		{
			ApplicationId = application.ExternalId,
			ApplicationOriginalId = application.OriginalExternalId,
			Name = application.Name,
			Description = application.Description,
			DirectoryId = application.DirectoryId,
			Icon = application.Icon != null ? Convert.ToBase64String(application.Icon) : null,
			DatasourceId = dataSource?.Id ?? 0,
			DatasourceName = dataSource?.Name,
			AccessModifiers = accessModifiers,
		};
	}

	public async Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel, string userId, string createdBy)
	{
		// Both a null and an empty icon string become a null byte array. A non-empty string that
		// is not valid Base64 makes FromBase64String throw before any check or audit runs.
		var app = new Application
		{
			DirectoryId = applicationModel.DirectoryId,
			Name = applicationModel.Name,
			Description = applicationModel.Description,
			Icon = String.IsNullOrEmpty(applicationModel.Icon) ? null : Convert.FromBase64String(applicationModel.Icon),
			OwnerId = userId,
			ApplicationGroups = new List<ApplicationGroup>(),
			DateCreated = DateTime.UtcNow,
			CreatedBy = createdBy,
			ViewSettings = new(),
		};

		// Only NotFound stops creation here; any other non-success status continues to the access
		// check.
		var operationResultDirectory = await _directoryRepository.GetByIdAsync(applicationModel.DirectoryId); 
		if (operationResultDirectory.Status == StatusOperation.NotFound)
		{
			// The record id is 0 because the application has not been saved yet.
			await this._auditService.AddEventAuditRecordAsync(
			LoggableAction.Create,
			nameof(Application),
			applicationModel.Name,
			0,
			"Failed",
			"Directory is not found");
			return OperationResult.NotFound<Application>();

		}

		// The access check runs on the unsaved entity and only after the directory has been found.
		if (!await _accessCheckerFacade.WithUser(userId).CheckCreateAsync<Application, int>(app))
        {
			await this._auditService.AddEventAuditRecordAsync(
			LoggableAction.Create,
			nameof(Application),
			applicationModel.Name,
			0,
			"Failed",
			"AccessDenied");
			return OperationResult.AccessDenied<Application>();
		}
		
        var op = await _appRepo.CreateAsync(app);

		// A failed save writes no audit record, and the repository result is returned unchanged.
		if (op.Status == StatusOperation.Success) 
		{
			await this._auditService.AddEventAuditRecordAsync(
				LoggableAction.Create,
				nameof(Application),
				app.Name,
				app.ExternalId,
				"Success",
				"Application was created");
		}

		return op;
	}
}
