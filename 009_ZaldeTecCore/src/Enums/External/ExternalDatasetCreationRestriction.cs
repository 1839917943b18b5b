/*
 * Undefined is 0 and is kept apart from None, the explicit no-restriction value at 1.
 */
namespace ZaldeTec.Core.Enums.External;

public enum ExternalDatasetCreationRestriction
{
    Undefined = 0,

    None,

    OnlyDataTransfer,

    OnlyDirect
}
