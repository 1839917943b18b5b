/*
 * Selects how an incremental transfer runs; values start at one, so default zero names no member.
 */
namespace ZaldeTec.DataHandlers.Enums;

public enum IncrementalTransferMode
{
	Simple = 1,
    ByField = 2,
    ByFieldAndOffset = 3,
}
