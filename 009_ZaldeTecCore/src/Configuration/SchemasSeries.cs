/*
 * Two-value selector: all schema series, or only the connection settings series.
 */
namespace ZaldeTec.Core.Configuration;

public enum SchemasSeries
{
    All,
    ConnectionSettings,
}
