/*
 * Result status of an omit check; Success is the zero default.
 */
namespace ZaldeTec.Core.Operations;

public enum CheckOmitOperationResultStatus
{
    Success,
    Error,
    Slave,
    Master
};
