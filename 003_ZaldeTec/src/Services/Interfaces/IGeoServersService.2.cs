/*
 * Declares listing, reading, creating, updating and deleting geo server settings, each returning
 * an IOperationResult wrapper. Listing is filtered by GeoServerType, and a layers graph is fetched
 * by server id.
 */
using ZaldeTec.Database.Entities.GeoAnalytics;
using ZaldeTec.Core.Operations;
using ZaldeTec.DTOs.GeoServers;
using ZaldeTec.DTOs.GeoServersDTOs.PresentedLayer;
using ZaldeTec.Models.Enums.GeoServer;
using ZaldeTec.Models.GeoAnalytics;
using ZaldeTec.ViewModels.GeoServers;

namespace ZaldeTec.Services.Interfaces;

public interface IGeoServersService
{
   Task<IOperationResult<IEnumerable<IGeoServerDto>>> GetAllAsync(GeoServerType geoServerType);

   Task<IOperationResult<IGeoServerDto>> GetAsync(int id, CancellationToken cancellationToken = default);

   Task<IOperationResult<IGeoServerSetting>> CreateAsync(GeoServerRequest input, CancellationToken cancellationToken = default);

   /// <summary>
   /// UpdateAsync and DeleteAsync identify the server by its int id, while CreateAsync takes only
   /// the request.
   /// </summary>
   Task<IOperationResult<IGeoServerSetting>> UpdateAsync(int id, GeoServerRequest input, CancellationToken cancellationToken = default);

   Task<IOperationResult<IGeoServerSetting>> DeleteAsync(int id, CancellationToken cancellationToken = default);

   Task<IOperationResult<IEnumerable<LayersGraphNode>>> GetLayersGraphAsync(int id, CancellationToken cancellationToken = default);
}
