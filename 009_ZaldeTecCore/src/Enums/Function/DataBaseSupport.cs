/*
 * Database engines; FunctionType attributes list these to mark engine support, All being zero.
 */
namespace ZaldeTec.Core.Enums.Function;

public enum DataBaseSupport
{
    All = 0,
    PostgreSql,
    Clickhouse
}
