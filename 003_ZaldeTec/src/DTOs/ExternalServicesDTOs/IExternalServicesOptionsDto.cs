namespace ZaldeTec.DTOs.ExternalServicesDTOs
{
    /// <summary>
    /// Options an external-service authentication type extractor reads
    /// (IExternalServicesAuthenticationTypeExtractor&lt;T&gt; is bound to it).
    /// </summary>
    public interface IExternalServicesOptionsDto
    {
    }
}
