/*
 * Keeps each GeoServer record paired with its settings record, both keyed by the same id. Get,
 * update and delete act on the server row and the settings row together, and create writes both.
 * The methods that write open an ambient TransactionScope so that both writes commit together or
 * neither does. Create and update first confirm that the server can be reached over HTTP before
 * they touch storage. The layers graph call reads the stored settings and then asks the connector
 * for the graph.
 */
using AutoMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using ZaldeTec.Connectors.GeoServer.HTTP;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Exceptions;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Services.Interfaces;
using System.Transactions;

namespace ZaldeTec.Services;

/// <summary>
/// Service for managing geo server visualizations. <br></br>
/// It's role is to handle the business logic and the interaction with the repositories and entities.
/// </summary>
public sealed class GeoServerSettingsService
{
	private readonly IMapper _mapper;
	private readonly ILogger<GeoServerSetting> _logger;
	private readonly IStringLocalizer<SharedResource> _localizer;
	private readonly IUsersService _usersService;
	private readonly IGeoServerHttpConnector _geoServerHttpConnector;
	private readonly IGeoServerSettingsRepository _geoServerSettingsRepository;
	private readonly IGeoServerRepository _geoServerRepository;

	public GeoServerSettingsService
		(
		IMapper mapper,
		ILogger<GeoServerSetting> logger,
		IStringLocalizer<SharedResource> localizer,
		IUsersService usersService,
		IGeoServerHttpConnector geoServerHttpConnector,
		IGeoServerSettingsRepository geoServerSettingsRepository,
		IGeoServerRepository geoServerRepository
		)
	{
		_mapper = mapper;
		_logger = logger;
		_localizer = localizer;
		_usersService = usersService;
		_geoServerHttpConnector = geoServerHttpConnector;
		_geoServerSettingsRepository = geoServerSettingsRepository;
		_geoServerRepository = geoServerRepository;
	}

	/// <summary>
	/// Reads the server row first, then the settings row with the same id. Either lookup can return
	/// NotFound with the same localized message, and Exception is passed on as Error. Any other
	/// status goes on to the next step.
	/// </summary>
	public async Task<IOperationResult<GeoServerSetting>> GetAsync(int geoServerId, CancellationToken cToken = default)
	{
		try
		{
			var result = await _geoServerRepository.GetByIdAsync(geoServerId, cToken);
			switch (result.Status)
			{
				case StatusOperation.Exception:
					return OperationResult.Error<GeoServerSetting>(result.Exception);
				case StatusOperation.NotFound:
					return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
				default:
					break;
			}

			var geoServerSetting = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);
			switch (geoServerSetting.Status)
			{
				case StatusOperation.Exception:
					return OperationResult.Error<GeoServerSetting>(geoServerSetting.Exception);
				case StatusOperation.NotFound:
					return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
				default:
					break;
			}

			// The settings row is returned with its server row attached. GeoServerId is set from
			// the loaded server, so both ids match geoServerId.
			geoServerSetting.Result.Server = result.Result;
			geoServerSetting.Result.GeoServerId = result.Result.Id;

			return geoServerSetting;
		}
		catch (Exception ex)
		{
			// Handle exceptions and return an error operation result
			_logger.LogError(ex, "An error occurred while creating geo server setting");
			return OperationResult.Error<GeoServerSetting>(ex);
		}
	}

	public async Task<IOperationResult<GeoServerSetting>> CreateAsync(GeoServerSetting entity, CancellationToken cToken = default)
	{
		try
		{
			// The reachability check runs before the transaction opens, so no network wait is held
			// inside it. A failed check throws, and the general catch below turns that into a
			// logged Error result.
			var connectionResult = await _geoServerHttpConnector.CheckConnection(entity);

			if (!connectionResult)
			{
				throw new GeoServerConnectionException(_localizer["GeoServer.NoConnection"]);
			}

			// Async flow must be enabled so the ambient transaction follows the awaits below.
			// Without it, the repository calls after an await would run outside the scope.
			using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

			entity.Server.DateCreated = DateTime.UtcNow;
			entity.Server.OwnerId = await _usersService.GetCurrentUserIdAsync();
			entity.Server.OwnerName = await _usersService.GetUserName(entity.Server.OwnerId);
			// The column takes no null; the creator is the first editor, recorded by name as Update does.
			entity.Server.ModifiedBy = entity.Server.OwnerName;

			// The server row is written before the settings row. Only an Exception status stops
			// here; any other status goes on to write the settings.
			var serverResult = await _geoServerRepository.CreateAsync(entity.Server, cToken);

			if (serverResult.Status == StatusOperation.Exception)
			{
				return OperationResult.Error<GeoServerSetting>(serverResult.Exception);
			}

			var result = await _geoServerSettingsRepository.CreateAsync(entity, cToken);

			// Returning without Complete lets the scope roll back on dispose, so the server row
			// inserted above is discarded too.
			if (result.Status != StatusOperation.Success)
			{
				return result;
			}

			transaction.Complete();
			return result;
		}
		catch (TokenMissingException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Handle exceptions and return an error operation result
			_logger.LogError(ex, "An error occurred while creating geo server setting");
			return OperationResult.Error<GeoServerSetting>(ex);
		}
	}

	public async Task<IOperationResult<GeoServerSetting>> UpdateAsync(int geoServerId, GeoServerSetting entity, CancellationToken cToken = default)
	{
		try
		{
			var connectionResult = await _geoServerHttpConnector.CheckConnection(entity);

			if (!connectionResult)
			{
				throw new GeoServerConnectionException(_localizer["GeoServer.NoConnection"]);
			}

			using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

			// The lookup runs inside the scope, so the read and both updates share one
			// transaction.
			var resultGet = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);

			if(resultGet.Status == StatusOperation.NotFound)
			{
				return OperationResult.NotFound<GeoServerSetting>(new(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()), entity);
			}

			// Both ids are forced to the route id before mapping. That way, copying the incoming
			// entity onto the loaded one cannot change either key, whatever ids the caller sent.
			entity.GeoServerId = geoServerId;
			entity.Server.Id = geoServerId;
			// Incoming values are copied onto the loaded entity, and that entity, not the incoming
			// one, is the one saved.
			_mapper.Map(entity, resultGet.Result);

			var userId = await _usersService.GetCurrentUserIdAsync();
			var userName = await _usersService.GetUserName(userId);

			// The editor name and UTC time are set after mapping, so values sent by the caller
			// cannot override them.
			resultGet.Result.Server.ModifiedBy = userName;
			resultGet.Result.Server.DateModified = DateTime.UtcNow;

			var serverResult = await _geoServerRepository.UpdateAsync(resultGet.Result.Server.Id, resultGet.Result.Server, cToken);

			switch (serverResult.Status)
			{
				case StatusOperation.Exception:
					return OperationResult.Error<GeoServerSetting>(serverResult.Exception);
				case StatusOperation.NotFound:
					return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
				default:
					break;
			}
			// Settings are saved after the server row. An early return above leaves the scope
			// incomplete, so nothing commits.
			var result = await _geoServerSettingsRepository.UpdateAsync(resultGet.Result.GeoServerId, resultGet.Result, cToken);

			transaction.Complete();
			return result;
		}
		catch (TokenMissingException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Handle exceptions and return an error operation result
			_logger.LogError(ex, "An error occurred while updating geo server setting");
			return OperationResult.Error<GeoServerSetting>(ex);
		}
	}

	/// <summary>
	/// There is no try/catch here, so exceptions from the repositories reach the caller. Settings
	/// are deleted before the server row. If the server delete fails, the early return skips
	/// Complete and the settings delete rolls back.
	/// </summary>
	public async Task<IOperationResult<GeoServerSetting>> DeleteAsync(int geoServerId, CancellationToken cToken = default)
	{
		using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
		var settingsResult = await _geoServerSettingsRepository.DeleteByIdAsync(geoServerId, cToken);

		switch (settingsResult.Status)
		{
			case StatusOperation.Exception:
				return OperationResult.Error<GeoServerSetting>(settingsResult.Exception);
			case StatusOperation.NotFound:
				return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
			default:
				break;
		}

		var serverResult = await _geoServerRepository.DeleteByIdAsync(geoServerId, cToken);
		switch (serverResult.Status)
		{
			case StatusOperation.Exception:
				return OperationResult.Error<GeoServerSetting>(serverResult.Exception);
			case StatusOperation.NotFound:
				return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
			default:
				break;
		}

		transaction.Complete();
		// The result of the settings delete is returned, not the result of the server delete.
		return settingsResult;
	}

	public async Task<IOperationResult<IEnumerable<LayersGraphNode>>> GetLayersGraphAsync(int geoServerId, CancellationToken cToken = default)
	{
		// Only NotFound is handled here. The loaded settings are handed to the connector, which
		// builds the graph, and its output is wrapped as Success.
		var result = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);

		if (result.Status == StatusOperation.NotFound)
		{
			return OperationResult.NotFound<IEnumerable<LayersGraphNode>>(new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString()));
		}

		var layersGraph = await _geoServerHttpConnector.GetLayersGraphAsync(result.Result);

		return OperationResult.Success(layersGraph);
	}
}
