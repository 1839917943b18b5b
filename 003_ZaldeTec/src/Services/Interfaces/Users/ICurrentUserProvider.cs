using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.Users;

/// <summary>
/// The return type is nullable, so callers must handle a missing user id.
/// </summary>
public interface ICurrentUserProvider
{
    /// <summary>
    /// Возвращает Id текущего пользователя или null, например, в Blazor WebAssembly
    /// </summary>
    public Task<string?> GetCurrentUserIdAsync(CancellationToken cancellationToken = default);
}
