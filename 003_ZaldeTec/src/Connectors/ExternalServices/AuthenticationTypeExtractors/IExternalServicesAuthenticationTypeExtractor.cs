using ZaldeTec.Core.Enums;
using ZaldeTec.DTOs.ExternalServicesDTOs;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.ExternalServices.AuthenticationTypeExtractors;

/// <summary>
/// The type parameter is bound to IExternalServicesOptionsDto, so one extractor serves one options
/// type. The lookup is asynchronous.
/// </summary>
public interface IExternalServicesAuthenticationTypeExtractor<T> where T : IExternalServicesOptionsDto
{
	/// <summary>
	/// Получить тип аутентификации из опций для внешнего сервиса
	/// </summary>
	Task<ExternalServiceAuthenticationType> GetAuthenticationType(T options, CancellationToken cancellationToken);
}
