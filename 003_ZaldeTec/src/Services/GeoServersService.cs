/*
 * Routes geo server requests by their GeoServerType to type-specific code; so far only the
 * GeoServer type exists, and it is served by GeoServerSettingsService and the settings repository.
 * Methods that take an id first load the GeoServers row from the database context to learn its
 * stored type. If the row is missing they return NotFound; otherwise they pass the same id to the
 * settings service. Each method logs failures inside a try block and turns them into an Error
 * operation result, and an unsupported type is thrown as UnknownGeoServerTypeException so it ends
 * up there too. Create, update and layer-graph calls rethrow TokenMissingException instead of
 * wrapping it.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.Enums.GeoServer;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.ViewModels.GeoServers;
using ZaldeTec.Exceptions.GeoServer;
using ZaldeTec.Services.Interfaces;
using Microsoft.Extensions.Logging;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Repositories.Interfaces.VisualizationsSettings;

namespace ZaldeTec.Services;

/// <summary>
/// Holds no state beyond the injected services, so each call works only from what the database and
/// settings service hold at that moment.
/// </summary>
public sealed class GeoServersService : IGeoServersService
{
    private readonly IMapper _mapper;
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// The log category is the GeoServer entity type rather than this service.
    /// </summary>
    private readonly ILogger<GeoServer> _logger;
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IGeoServerSettingsRepository _settingsRepository;
    private readonly GeoServerSettingsService _geoServerSettingsService;

    public GeoServersService(
        ZaldeTecDatabaseContext db, 
        GeoServerSettingsService geoServerSettingsService,
        IMapper mapper,
        ILogger<GeoServer> logger,
        IStringLocalizer<SharedResource> localizer, 
        IGeoServerSettingsRepository settingsRepository)
    {
        _mapper = mapper;
        _db = db;
        _logger = logger;
        _localizer = localizer;
        _settingsRepository = settingsRepository;
        _geoServerSettingsService = geoServerSettingsService;
    }

    /// <summary>
    /// Lists anything only for GeoServerType.GeoServer, where it asks the repository for settings
    /// with a null filter and maps what it returns into DTOs. Any other value throws, and the catch
    /// returns an Error result rather than an empty list.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<IGeoServerDto>>> GetAllAsync(GeoServerType geoServerType)
    {
        try
        {
            switch (geoServerType)
            {
                case GeoServerType.GeoServer:
                {

                    var result = await _settingsRepository.GetAllWhereAsync(filter: null);

                    var list = result.Result;
                    
                    return OperationResult.Success(_mapper.Map<List<GeoServerDto<GeoServerSettingDto>>>(list));
                }

                default:
                    // This throw is caught by the method's own catch below, so callers see it as
                    // an Error result, not as an exception.
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting list geo server");
            return OperationResult.Error<List<GeoServerDto<GeoServerSettingDto>>>(ex);
        }
    }

    /// <summary>
    /// Returns NotFound when no GeoServers row has the id, and also when the row exists but the
    /// settings service cannot find its settings. Each case has its own localized message.
    /// </summary>
    public async Task<IOperationResult<IGeoServerDto>> GetAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var geoServer = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

            if (geoServer == null)
            {
                return OperationResult.NotFound<GeoServerDto<IServerSettingDto>>(
                    new Exception(_localizer["GeoServer.GeoServerNotFound"].ToString()), null);
            }

            // The branch follows the type stored on the row, not anything the caller supplies.
            switch (geoServer.Type)
            {
                case GeoServerType.GeoServer:
                    {
                        // The geo server id is reused unchanged as the key for the settings
                        // lookup.
                        var result = await _geoServerSettingsService.GetAsync(id, cToken);

                        // Maps the settings service status onto this method's result. Success is
                        // mapped to a DTO, and NotFound gets the setting-not-found message. Any
                        // other status keeps its status and exception.
                        return result switch
                        {
                            { Status: StatusOperation.Success } => OperationResult.Success(_mapper
                                .Map<GeoServerDto<GeoServerSettingDto>>(result.Result)),
                            { Status: StatusOperation.NotFound } => OperationResult
                                .NotFound<GeoServerDto<IServerSettingDto>>(
                                    new Exception(_localizer["GeoServer.GeoServerSettingNotFound"].ToString())),
                            _ => new OperationResult<IGeoServerDto>(result.Status, result.Exception,
                                new GeoServerDto<IServerSettingDto>())
                        };
                    }
                default:
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);

            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting geo server setting");
            return OperationResult.Error<GeoServerDto<IServerSettingDto>>(ex);
        }
    }

    /// <summary>
    /// Unlike the id-based methods, the type comes from the request, because no row exists yet to
    /// read it from.
    /// </summary>
    public async Task<IOperationResult<IGeoServerSetting>> CreateAsync(GeoServerRequest input, CancellationToken cToken = default)
    {
        try
        {
            switch (input.Type)
            {
                case GeoServerType.GeoServer:
                {
                    // AutoMapper turns the request into a GeoServerSetting entity, and the
                    // settings service persists it and builds the returned result.
                    var geoServerSetting = _mapper.Map<GeoServerSetting>(input);
                    
                    
                    var result = await _geoServerSettingsService.CreateAsync(geoServerSetting, cToken);
                    return result;
                }
                default:
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
            }
        }
        catch (TokenMissingException _)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while creating geo server setting");

            return OperationResult.Error<IGeoServerSetting>(ex);
        }
    }

    /// <summary>
    /// Loads the existing row first so the request's type can be checked against the stored one
    /// before anything is written.
    /// </summary>
    public async Task<IOperationResult<IGeoServerSetting>> UpdateAsync(int id, GeoServerRequest input, CancellationToken cToken = default)
    {
        try
        {
            var geoServer = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cToken);
            
            if (geoServer is null)
                return OperationResult.NotFound<IGeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerNotFound"].ToString()));
            
            // The type cannot change. For example, if row 7 is stored as GeoServer and the request
            // names another type, this plain Exception is caught below and returned as an Error
            // result, not as NotFound.
            if(input.Type != geoServer.Type)
                throw new Exception(_localizer["GeoServer.TypeImmutable"]);
            
            switch (input.Type)
            {
                case GeoServerType.GeoServer:
                {
                    var geoServerSetting = _mapper.Map<GeoServerSetting>(input);
                    
                    // The id from the route, not any id in the request, picks the settings to
                    // update.
                    var result = await _geoServerSettingsService.UpdateAsync(id, geoServerSetting, cToken);
                    
                    return result;
                }
                default:
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
            }
        }
        catch (TokenMissingException _)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while updating geo server setting");

            return OperationResult.Error<IGeoServerSetting>(ex);
        }
    }

    /// <summary>
    /// There is no separate TokenMissingException clause here, so every exception, that one
    /// included, is logged and returned as an Error result.
    /// </summary>
    public async Task<IOperationResult<IGeoServerSetting>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var geoServer = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cToken);

            if (geoServer == null)
                return OperationResult.NotFound<IGeoServerSetting>(new Exception(_localizer["GeoServer.GeoServerNotFound"].ToString()));
            
            switch (geoServer.Type)
            {
                case GeoServerType.GeoServer:
                {
                    var result = await _geoServerSettingsService.DeleteAsync(id, cToken);
                    return result;
                }

                default:
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while deleting geo server");

            return OperationResult.Error<IGeoServerSetting>(ex);
        }
    }

    /// <summary>
    /// Follows the same lookup-then-dispatch order as DeleteAsync, but returns the settings
    /// service's graph result as is, and rethrows TokenMissingException like CreateAsync and
    /// UpdateAsync.
    /// </summary>
    public async Task<IOperationResult<IEnumerable<LayersGraphNode>>> GetLayersGraphAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var geoServer = await _db.GeoServers.FirstOrDefaultAsync(gs => gs.Id == id, cancellationToken: cToken);

            if (geoServer == null) 
                return OperationResult.NotFound<IEnumerable<LayersGraphNode>>(new Exception(_localizer["GeoServer.GeoServerNotFound"].ToString()));

            switch (geoServer.Type)
            {
                case GeoServerType.GeoServer:
                {
                    var result = await _geoServerSettingsService.GetLayersGraphAsync(id, cToken);

                    return result;
                }

                default:
                    throw new UnknownGeoServerTypeException(_localizer["GeoServer.UnknownGeoServerType"]);
            }
        }
        catch (TokenMissingException _)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred while getting geo layers graph");

            return OperationResult.Error<IEnumerable<LayersGraphNode>>(ex);
        }
    }
}
