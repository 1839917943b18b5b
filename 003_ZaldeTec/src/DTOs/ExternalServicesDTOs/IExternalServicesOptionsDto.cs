namespace ZaldeTec.DTOs.ExternalServicesDTOs;

/// <summary>
/// Options of a call to an external service; IExternalServicesAuthenticationTypeExtractor&lt;T&gt; reads
/// the authentication type from them (DataSourceExternalServicesOptionsDto: the data source and the process type).
/// </summary>
public interface IExternalServicesOptionsDto
{
}
