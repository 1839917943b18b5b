/*
 * Maps ClickHouse error names to their numeric codes; members are unordered, so compare by value.
 */
namespace ZaldeTec.DataHandlers.Enums;

public enum ClickhouseErrorCodes
{
	UnknownTable = 60,
    MemoryLimitExceeded = 241,
    UnknownDatabase=81,
	NoCommonType = 386,
	TypeMismatch = 53
}
