/*
 * Enumerates schema groupings: every schema, or only connection-settings schemas.
 */
namespace ZaldeTec.Core.Configuration
{
    public enum SchemasSeries
    {
        All,

        ConnectionSettings
    }
}
