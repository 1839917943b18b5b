using ZaldeTec.Core.DTOs.Application;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IApplicationDataContainer"/> interface.
/// </summary>
public static class IApplicationDataContainerExtensions
{
    /// <summary>
    /// Check data container initialization.
    /// </summary>
    /// <param name="applicationId">Requested application id.</param>
    public static bool CheckInitialization(this IApplicationDataContainer applicationDataContainer,
        int applicationId)
    {
        ArgumentNullException.ThrowIfNull(applicationDataContainer);
        // Zero or negative ids throw rather than return false.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, paramName: nameof(applicationId),
            callerName: nameof(CheckInitialization));

        // The type pattern fails on null, so this returns false when no application is loaded or
        // when another application's id is loaded.
        return applicationDataContainer.Application is ApplicationDTO applicationDto
               && applicationDto.Id == applicationId;
    }
}
