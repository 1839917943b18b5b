/*
 * Supplies a Kerberos service ticket for the data source by building the external-token memory key
 * for ExternalService.DataSource and returning the delegated TGS stored under that key.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Clickhouse.Interfaces;
using ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.Services;

public sealed class KerberosTicketProviderService : IKerberosTicketProvider
{
  private readonly IExternalTokensMemoryService _externalTokensService;
  public KerberosTicketProviderService(IExternalTokensMemoryService externalTokensService)
  {
    _externalTokensService = externalTokensService;
  }

  public async Task<string> GetTicketAsync(CancellationToken cToken = default)
  {
    var key = await _externalTokensService.GenerateTokenMemoryKey(ExternalService.DataSource);

    return await _externalTokensService.GetDelegatedTGSAsync(key);
  }
}
