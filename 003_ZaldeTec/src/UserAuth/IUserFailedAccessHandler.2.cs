/*
 * Handles a failed access by a user id. The enum lists the two possible actions, making the user
 * inactive or blocking it.
 */
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.UserAuth;

public interface IUserFailedAccessHandler
{
    Task<IOperationResult> DoFailedAccessAsync(string userId, CancellationToken cancellationToken=default);
}

public enum UserFailedAccessAction
{
    MakeInactive,
    Block
}
