/*
 * Outcome of an operation; Success is 0, so an unset value reads as success.
 */
namespace ZaldeTec.Core.Operations;

public enum StatusOperation
{
    Success, 
    Exception,
    NotFound,
    AccessDenied,
    Aborted,
    Conflict
}
