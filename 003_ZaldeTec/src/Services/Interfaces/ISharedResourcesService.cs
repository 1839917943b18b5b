/*
 * Answers asynchronously whether something is accessible through a given ticket string.
 */
using ZaldeTec.DTOs.SharedResourcesDto;

namespace ZaldeTec.Services.Interfaces;

public interface ISharedResourcesService
{
    Task<bool> HasAccessibleByTicketAsync(string ticket, CancellationToken cancellationToken = default);
}
