/*
 * Defines the contract that turns a DMS type and connection string into a connection.
 */
using ZaldeTec.Core.Enums;
using System.Data.Common;

namespace ZaldeTec.Helpers;

public abstract class AbstractDBConnectionsFactory
{
    public abstract DbConnection CreateDbConnection(DMSType dMSType, string connectionString);
}
