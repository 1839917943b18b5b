/*
 * Database names used in Function attribute arrays; All is zero.
 */
namespace ZaldeTec.Core.Enums.Function
{
    public enum DataBaseSupport
    {
        All,
        PostgreSql,
        Clickhouse
    }
}
