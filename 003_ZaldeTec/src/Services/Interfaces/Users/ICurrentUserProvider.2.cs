/*
 * Provides the id of the current user asynchronously, returned as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.Interfaces.Users
{
    public interface ICurrentUserProvider
    {
        Task<string> GetCurrentUserIdAsync(CancellationToken cancellationToken = default);
    }
}
