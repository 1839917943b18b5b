/*
 * Routes requests to create, read, update and delete geo servers, and to read their layer trees,
 * to a type-specific settings service, wrapping every outcome in an operation result. Methods that
 * take an id first read the GeoServers row from the database context to learn its stored Type,
 * then switch on that type; create and get-all switch on the caller-supplied type instead. Only
 * GeoServerType.GeoServer has a branch, so any other type throws UnknownGeoServerTypeException,
 * which that method's own catch-all logs and turns into an error result instead of letting it
 * escape. TokenMissingException is rethrown by create, update and the layer-graph method, so their
 * callers must handle it themselves.
 */
using ZaldeTec.Database.Entities.GeoAnalytics;
    using AutoMapper;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Localization;
    using Microsoft.Extensions.Logging;
    using ZaldeTec.DatabaseContext;
    using ZaldeTec.DTOs.GeoServers;
    using ZaldeTec.Exceptions.Concrete;
    using ZaldeTec.Exceptions.GeoServer;
    using ZaldeTec.DTOs.GeoServersDTOs;
    using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
    using ZaldeTec.Models.Enums.GeoServer;
    using ZaldeTec.Models.GeoAnalytics;
    using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;
    using ZaldeTec.Services.Interfaces;
    using ZaldeTec.ViewModels.GeoServers;
    using ZaldeTec.Core.Operations;

    namespace ZaldeTec.Services;

    /// <summary>
    /// Service class for geo server settings
    /// </summary>
    public sealed class GeoServersService : IGeoServersService
    {
        /// <summary>
        /// Used only to look up the GeoServers row by id so its stored Type can pick the branch;
        /// the settings themselves are read and written through _geoServerSettingsService.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;

        /// <summary>
        /// Does the real work for the GeoServer type: get, create, update, delete and the layer
        /// graph all delegate here, and its results are either returned as they are or remapped.
        /// </summary>
        private readonly GeoServerSettingsService _geoServerSettingsService;

        private readonly IMapper _mapper;

        private readonly ILogger<GeoServer> _logger;

        private readonly IStringLocalizer<GeoServer> _localizer;
        
        /// <summary>
        /// Used only by GetAllAsync to list settings records; the other methods go through the
        /// context and the settings service.
        /// </summary>
        private readonly IGeoServerSettingsRepository _settingsRepository;

        public GeoServersService(
            ZaldeTecDatabaseContext db,
            GeoServerSettingsService geoServerSettingsService,
            IMapper mapper,
            ILogger<GeoServer> logger,
            IStringLocalizer<GeoServer> localizer,
            IGeoServerSettingsRepository settingsRepository)
        {
            _mapper = mapper;
            _db = db;
            _logger = logger;
            _localizer = localizer;
            _settingsRepository = settingsRepository;
            _geoServerSettingsService = geoServerSettingsService;
        }

        /// <inheritdoc/>
        /// <exception cref="UnknownGeoServerTypeException"></exception>
        public async Task<IOperationResult<IEnumerable<IGeoServerDto>>> GetAllAsync(GeoServerType geoServerType)
        {
            try
            {
                // The type argument only selects the branch; it is not passed on as a filter, so
                // the GeoServer branch maps whatever the repository returns.
                switch (geoServerType)
                {
                    case GeoServerType.GeoServer:
                        {
                            // Passes null as the first argument and a default token, so the caller
                            // has no way to cancel this query.
                            var prefixResult = await _settingsRepository.GetAllWhereAsync(null, default);

                            var geoServers = prefixResult.Result;
                            
                            return OperationResult.Success(
                                _mapper.Map<List<GeoServerDto<GeoServerSettingDto>>>(geoServers));    
                        }
                    
                    // Thrown inside the try, so it is caught below and returned as an error
                    // result, not propagated.
                    default: throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while getting list geo server");
                // Every failure here, including an unknown type or a repository exception, ends up
                // in this catch; TokenMissingException has no clause of its own, so it also
                // becomes an error result.
                return OperationResult.Error<List<GeoServerDto<GeoServerSettingDto>>>(ex);
            }
        }

        /// <inheritdoc/>
        /// <exception cref="UnknownGeoServerTypeException"></exception>
        public async Task<IOperationResult<IGeoServerDto>> GetAsync(
            int id,
            CancellationToken cToken = default)
        {
            try
            {
                var prefixdb = _db.GeoServers;

                // The row is read only for its Type; if no row matches, the settings service is
                // never called.
                var prefix = await prefixdb.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

                if (prefix == null)
                    return OperationResult.NotFound<GeoServerDto<IServerSettingDto>>(new Exception(_localizer["GeoServerNotFound"].ToString()));


                switch (prefix.Type)
                {
                    case GeoServerType.GeoServer:
                        {
                            var operationResult = await _geoServerSettingsService.GetAsync(id, cToken);
                        
                            // Translates the settings service status: Ok is mapped to a DTO,
                            // NotFound gets a localized setting-specific message, and every other
                            // status is passed through.
                            switch (operationResult.Status)
                            {
                                case StatusOperation.Ok:
                                {
                                    return OperationResult.Success(
                                        _mapper.Map<GeoServerDto<GeoServerSettingDto>>(operationResult.Result));
                                }
                                case StatusOperation.NotFound:
                                {
                                    return OperationResult.NotFound<GeoServerDto<IServerSettingDto>>(
                                        new Exception(_localizer["GeoServerSettingNotFound"].ToString()));
                                }
                                default:
                                {
                                    // Keeps the inner status and exception but supplies an empty
                                    // DTO as the result, so callers must check Status before
                                    // reading Result.
                                    return new OperationResult<IGeoServerDto>(
                                        operationResult.Status,
                                        operationResult.Exception,
                                        new GeoServerDto<IServerSettingDto>());
                                }
                            }
                        }
                    default: throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while getting geo server setting");
                return OperationResult.Error<GeoServerDto<IServerSettingDto>>(ex);
            }
        }

        /// <inheritdoc/>
        /// <exception cref="UnknownGeoServerTypeException"></exception>
        public async Task<IOperationResult<IGeoServerSetting>> CreateAsync(
            GeoServerRequest input,
            CancellationToken cToken = default)
        {
            try
            {
                switch (input.Type)
                {
                    case GeoServerType.GeoServer:
                        {
                            // Create does no database lookup; the request's Type alone selects the
                            // branch, and the mapped entity goes to the settings service, whose
                            // result is returned unchanged.
                            var prefix = _mapper.Map<GeoServerSetting>(input);
                            return await _geoServerSettingsService.CreateAsync(prefix, cToken);
                        }
                    default: throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (TokenMissingException)
            {
                // Rethrown before the general catch so this exception reaches the caller instead
                // of becoming an error result; the order of the two catch clauses is what makes
                // this work.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while creating geo server setting");
                return OperationResult.Error<IGeoServerSetting>(ex);
            }
        }

        /// <inheritdoc/>
        /// <exception cref="UnknownGeoServerTypeException"></exception>
        public async Task<IOperationResult<IGeoServerSetting>> UpdateAsync(
            int id,
            GeoServerRequest input,
            CancellationToken cToken = default)
        {
            try
            {
                var prefixdb = _db.GeoServers;

                // Existence is checked before the type check, so a missing id yields NotFound even
                // when the request type is also wrong.
                var prefix = await prefixdb.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

                if (prefix == null)
                    return OperationResult.NotFound<IGeoServerSetting>(new Exception(_localizer["GeoServerNotFound"].ToString()));

                // A server's type cannot change: a stored GeoServer row with a request of any
                // other type throws here, and the generic Exception is caught below and returned
                // as an error result, not as a NotFound status.
                if (input.Type != prefix.Type)
                    throw new Exception(_localizer["TypeImmutable"]);

                switch (input.Type)
                {
                    case GeoServerType.GeoServer:
                        {
                            var mapped = _mapper.Map<GeoServerSetting>(input);
                            // The id comes from the method argument and is passed separately from
                            // the mapped request values.
                            return await _geoServerSettingsService.UpdateAsync(id, mapped, cToken);
                        }
                    default: throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while updating geo server setting");
                return OperationResult.Error<IGeoServerSetting>(ex);
            }
        }

        /// <inheritdoc/>
        /// <exception cref="UnknownGeoServerTypeException"></exception>
        public async Task<IOperationResult<IGeoServerSetting>> DeleteAsync(
            int id,
            CancellationToken cToken = default)
        {
            try
            {
                var prefixdb = _db.GeoServers;
                
                var prefix = await prefixdb.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

                if (prefix == null)
                    return OperationResult.NotFound<IGeoServerSetting>(new Exception(_localizer["GeoServerNotFound"].ToString()));

                // Branches on the stored type, so the caller needs to supply only an id.
                switch (prefix.Type)
                {
                    case GeoServerType.GeoServer:
                    {
                        return await _geoServerSettingsService.DeleteAsync(id, cToken);
                    }
                    default: throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (Exception ex)
            {
                // Delete has no TokenMissingException clause, so that exception is logged and
                // returned as an error here, unlike in create, update and the layer graph.
                _logger.LogError(ex, "An error occurred while deleting geo server");
                return OperationResult.Error<IGeoServerSetting>(ex);
            }
        }

        /// <summary>
        /// Returns the hierarchical layer tree of the geo-server.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="cToken"></param>
        /// <returns>A tree of noodes, where each node contains information about the layer and the sublayers it contains.</returns>
        public async Task<IOperationResult<IEnumerable<LayersGraphNode>>> GetLayersGraphAsync(
            int id,
            CancellationToken cToken = default)
        {
            try
            {
                var prefixdb = _db.GeoServers;

                var prefix = await prefixdb.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

                // Same existence check as the other id-based methods: a missing row returns
                // NotFound before any type dispatch.
                if (prefix == null)
                    return OperationResult.NotFound<IEnumerable<LayersGraphNode>>(
                        new Exception(_localizer["GeoServerNotFound"].ToString()));

                switch (prefix.Type)
                {
                    case GeoServerType.GeoServer:
                        {
                            var operationResult = await _geoServerSettingsService.GetLayersGraphAsync(id, cToken);

                            // Returned as it is, status included, so a not-found or error from the
                            // settings service reaches the caller unchanged.
                            return operationResult;
                        }
                    default:
                        throw new UnknownGeoServerTypeException(_localizer["UnknownGeoServerType"]);
                }
            }
            catch (TokenMissingException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Logged and wrapped like the other methods; only TokenMissingException bypasses
                // this.
                _logger.LogError(e, "An error occurred while getting geo layers graph");
                return OperationResult.Error<IEnumerable<LayersGraphNode>>(e);
            }
        }
    }
