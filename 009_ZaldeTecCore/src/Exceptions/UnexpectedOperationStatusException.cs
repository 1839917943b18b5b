/*
 * Business exception whose message names the unexpected StatusOperation value and the operation
 * that produced it.
 */
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Core.Exceptions;

public class UnexpectedOperationStatusException : BusinessException
{
    public UnexpectedOperationStatusException(StatusOperation status, string operation)
        : base($"Unexpected status '{status}' of operation '{operation}'.")
    {
    }
}
