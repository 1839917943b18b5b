/*
 * Keeps a geo server record and its settings record in step, using one id for both, across two
 * repositories and an HTTP connector. Reads load the server first and attach it to the settings.
 * Create and update first test the live connection, then write the server record before the
 * settings record inside one ambient transaction scope that is completed only once both writes are
 * done. Delete removes the settings first and then the server. Failures come back as operation
 * results with a status rather than as exceptions, except where a method lets them propagate.
 */
using AutoMapper;
using Microsoft.Extensions.Localization;
using ZaldeTec.Connectors.GeoServer.HTTP;
using ZaldeTec.Core.Operations;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Utils;
using System.Transactions;

namespace ZaldeTec.Services
{
    public sealed class GeoServerSettingsService
    {
        readonly IMapper _mapper;
        readonly ILogger<GeoServerSetting> _logger;
        readonly IStringLocalizer<GeoServer> _localizer;
        readonly IUsersService _usersService;
        readonly IGeoServerHttpConnector _geoServerHttpConnector;
        /// <summary>
        /// Settings and server rows are both fetched, updated and deleted with the same id, so a
        /// settings row is keyed by the id of its server.
        /// </summary>
        readonly IGeoServerSettingsRepository _geoServerSettingsRepository;
        readonly IGeoServerRepository _geoServerRepository;

        public GeoServerSettingsService(
            IMapper mapper,
            ILogger<GeoServerSetting> logger,
            IStringLocalizer<GeoServer> localizer,
            IUsersService usersService,
            IGeoServerHttpConnector geoServerHttpConnector,
            IGeoServerSettingsRepository geoServerSettingsRepository,
            IGeoServerRepository geoServerRepository)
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
        /// The server is checked before the settings row, and a missing row in either lookup gives
        /// the same localized not-found message.
        /// </summary>
        public async Task<IOperationResult<GeoServerSetting>> GetAsync(int geoServerId, CancellationToken cToken = default)
        {
            try
            {
                var operationGeoServer = await _geoServerRepository.GetByIdAsync(geoServerId, cToken);

                switch (operationGeoServer.Status)
                {
                    case StatusOperation.Error:
                        return OperationResult.Error<GeoServerSetting>(operationGeoServer.Exception);
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                }

                var operation = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);

                switch (operation.Status)
                {
                    case StatusOperation.Error:
                        return OperationResult.Error<GeoServerSetting>(operation.Exception);
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                }

                // The loaded server is attached to the settings, and its Id is copied into
                // GeoServerId, so callers get both records in one object.
                operation.Result.Server = operationGeoServer.Result;
                operation.Result.GeoServerId = operationGeoServer.Result.Id;

                return operation;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while creating geo server setting");
                return OperationResult.Error<GeoServerSetting>(ex);
            }
        }

        public async Task<IOperationResult<GeoServerSetting>> CreateAsync(GeoServerSetting entity, CancellationToken cToken = default)
        {
            try
            {
                // The connection is checked before any transaction opens, so an unreachable server
                // is never written, and throwing here ends the method through the catch blocks
                // below.
                if ((await _geoServerHttpConnector.CheckConnection(entity)) == false)
                    throw new GeoServerConnectionException(_localizer["NoConnection"]);

                // The async flow option lets the ambient transaction follow the awaits below.
                // Disposing the scope without Complete rolls back any repository writes that
                // enlisted in it.
                using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                // Before insertion, the server gets a UTC creation time, the current user's id as
                // owner, and that user's name.
                entity.Server.DateCreated = DateTime.UtcNow;
                entity.Server.OwnerId = await _usersService.GetCurrentUserIdAsync();
                entity.Server.OwnerName = await _usersService.GetUserName(entity.Server.OwnerId);

                var operationGeoServer = await _geoServerRepository.CreateAsync(entity.Server, cToken);

                // Only an Error status stops here; any other status goes on to the settings
                // insert.
                if (operationGeoServer.Status == StatusOperation.Error)
                    return OperationResult.Error<GeoServerSetting>(operationGeoServer.Exception);

                var operation = await _geoServerSettingsRepository.CreateAsync(entity, cToken);

                // Returning before Complete lets the scope's disposal undo the server insert made
                // above.
                if (operation.Status != StatusOperation.Success)
                    return operation;

                transaction.Complete();

                return operation;
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while creating geo server setting");
                return OperationResult.Error<GeoServerSetting>(ex);
            }
        }

        public async Task<IOperationResult<GeoServerSetting>> UpdateAsync(int geoServerId, GeoServerSetting entity, CancellationToken cToken = default)
        {
            try
            {
                if ((await _geoServerHttpConnector.CheckConnection(entity)) == false)
                    throw new GeoServerConnectionException(_localizer["NoConnection"]);

                using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

                // When the row is NotFound, the submitted entity is returned alongside the
                // not-found result.
                var operationEntity = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);

                if (operationEntity.Status == StatusOperation.NotFound)
                    return OperationResult.NotFound<GeoServerSetting>(
                        new Exception(_localizer["GeoServerSettingNotFound"].ToString()),
                        entity);

                var element = operationEntity.Result;

                // The ids are taken from the parameter, so whatever the incoming entity carried,
                // the mapped values keep pointing at this record.
                entity.GeoServerId = geoServerId;
                entity.Server.Id = geoServerId;

                // Mapping copies the incoming values onto the loaded element in place, so the
                // writes below use that element, not the argument.
                _mapper.Map(entity, element);

                // ModifiedBy stores the user's name, looked up from the current user id, not the
                // id itself.
                element.Server.ModifiedBy = await _usersService.GetUserName(await _usersService.GetCurrentUserIdAsync());
                element.Server.DateModified = DateTime.UtcNow;

                var operationGeoServer = await _geoServerRepository.UpdateAsync(element.Server.Id, element.Server, cToken);

                switch (operationGeoServer.Status)
                {
                    case StatusOperation.Error:
                        return OperationResult.Error<GeoServerSetting>(operationGeoServer.Exception);
                    case StatusOperation.NotFound:
                        return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                    default:
                        // The default branch covers every status other than Error and NotFound.
                        // The settings update's result is returned as it is, and the scope is
                        // completed whatever status that result carries.
                        var operation = await _geoServerSettingsRepository.UpdateAsync(element.GeoServerId, element, cToken);

                        transaction.Complete();

                        return operation;
                }
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while updating geo server setting");
                return OperationResult.Error<GeoServerSetting>(ex);
            }
        }

        /// <summary>
        /// Delete has no try/catch, so exceptions from the repositories reach the caller. Settings
        /// are removed before the server, and either step's NotFound or Error returns at once.
        /// </summary>
        public async Task<IOperationResult<GeoServerSetting>> DeleteAsync(int geoServerId, CancellationToken cToken = default)
        {
            using var transaction = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);

            var operation = await _geoServerSettingsRepository.DeleteByIdAsync(geoServerId, cToken);
            // result refers to the same object as operation and is what the method finally
            // returns.
            var result = operation;

            switch (operation.Status)
            {
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                case StatusOperation.Error:
                    return OperationResult.Error<GeoServerSetting>(result.Exception);
            }

            var operationGeoServer = await _geoServerRepository.DeleteByIdAsync(geoServerId, cToken);

            switch (operationGeoServer.Status)
            {
                case StatusOperation.NotFound:
                    return OperationResult.NotFound<GeoServerSetting>(new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                case StatusOperation.Error:
                    return OperationResult.Error<GeoServerSetting>(operationGeoServer.Exception);
            }

            // Complete runs only after both deletes pass. Any earlier return undoes the settings
            // delete when the scope is disposed.
            transaction.Complete();

            return result;
        }

        /// <summary>
        /// Builds the layer graph from the stored settings. Only NotFound is short-circuited; the
        /// connector's output is wrapped as Success, and any exception it throws propagates.
        /// </summary>
        public async Task<IOperationResult<IEnumerable<DTOs.GeoServersDTOs.PresentedLayer.LayersGraphNode>>> GetLayersGraphAsync(
            int geoServerId,
            CancellationToken cToken = default)
        {
            var operation = await _geoServerSettingsRepository.GetByIdAsync(geoServerId, cToken);

            if (operation.Status == StatusOperation.NotFound)
                return OperationResult.NotFound<IEnumerable<DTOs.GeoServersDTOs.PresentedLayer.LayersGraphNode>>(
                    new Exception(_localizer["GeoServerSettingNotFound"].ToString()));

            return OperationResult.Success(await _geoServerHttpConnector.GetLayersGraphAsync(operation.Result));
        }
    }
}
