/*
 * Declares the action run for a user id after a failed access, and the two possible actions.
 */
using ZaldeTec.Core.Operations;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth;

public interface IUserFailedAccessHandler
{
    Task<IOperationResult> DoFailedAccessAsync(string userId,
        CancellationToken cancellationToken = default);
}

public enum UserFailedAccessAction
{
    MakeInactive,
    Block
}
