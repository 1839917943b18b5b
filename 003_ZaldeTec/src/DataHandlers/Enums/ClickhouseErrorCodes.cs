/*
 * Gives names to numeric ClickHouse error codes; each value is set explicitly, not by declaration
 * order.
 */
namespace ZaldeTec.DataHandlers.Enums;

public enum ClickhouseErrorCodes
{
    UnknownTable = 60,
    MemoryLimitExceeded = 241,
    UnknownDatabase = 81,
    NoCommonType = 386,
    TypeMismatch = 53
}
