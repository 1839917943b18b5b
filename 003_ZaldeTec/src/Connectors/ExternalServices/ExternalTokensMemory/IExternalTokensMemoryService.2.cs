/*
 * Asynchronous contract for an in-memory external-service token store: building TokenMemoryKey
 * values, saving and reading TGS entries, and fetching a data source id.
 */
using ZaldeTec.Models.Enums;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

public interface IExternalTokensMemoryService
{
    Task<string> GetDelegatedTGSAsync(TokenMemoryKey memoryKeyToken);
    Task SaveTGSAsync(string memoryKey);

    Task<TokenMemoryKey> GenerateTokenMemoryKey(ExternalService externalService);

    Task<int> GetDataSourceIdFromApiAsync();
}
