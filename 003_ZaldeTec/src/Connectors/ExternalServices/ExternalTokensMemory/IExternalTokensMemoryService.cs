using ZaldeTec.SerializationTypes.Enums;
using System.Threading.Tasks;

namespace ZaldeTec.Connectors.ExternalServices.ExternalTokensMemory;

/// <summary>
/// Token reads go through a TokenMemoryKey built by GenerateTokenMemoryKey, while SaveTGSAsync
/// takes a plain string key. None of these calls can be cancelled.
/// </summary>
public interface IExternalTokensMemoryService
{
	/// <summary>
	/// Получить делегированный токен аутентификации в кэше экземпляра ZALDETEC браузера для внешнего сервиса по memoryKeyToken
	/// </summary>
	Task<string> GetDelegatedTGSAsync(TokenMemoryKey memoryKeyToken);

	/// <summary>
	/// Сохранить токен аутентификации в памяти экземпляра ZALDETEC браузера для OpenMaps
	/// </summary>
	Task SaveTGSAsync(string memoryKey);

	/// <summary>
	/// Сгенерировать экземпляр TokenMemoryKey для внешнего сервиса
	/// </summary>
	Task<TokenMemoryKey> GenerateTokenMemoryKey(ExternalService externalService);

	/// <summary>
	/// Получить id источника данных из браузерного API
	/// </summary>
	Task<int> GetDataSourceIdFromApiAsync();
}
