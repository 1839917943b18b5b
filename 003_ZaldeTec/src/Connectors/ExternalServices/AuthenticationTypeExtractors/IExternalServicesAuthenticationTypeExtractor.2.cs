/*
 * Contract for asynchronously and cancellably determining the authentication type that applies to
 * external-service options, with T fixing which options DTO an implementation accepts.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors
{
    public interface IExternalServicesAuthenticationTypeExtractor<T> where T : IExternalServicesOptionsDto
    {
        Task<ExternalServiceAuthenticationType> GetAuthenticationType(T options, CancellationToken cancellationToken);
    }
}
