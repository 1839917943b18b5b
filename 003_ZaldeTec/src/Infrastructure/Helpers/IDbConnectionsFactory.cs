/*
 * Creates a DbConnection for a given DBMS type and connection string.
 */
using System.Data.Common;
using ZaldeTec.Core.Enums;

namespace ZaldeTec.Infrastructure.Helpers
{
    public interface IDbConnectionsFactory
    {
        DbConnection CreateDbConnection(DMSType dMSType, string connectionString);
    }
}
