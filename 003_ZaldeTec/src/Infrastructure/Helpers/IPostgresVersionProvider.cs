/*
 * Contract that reports the PostgreSQL server version as a Version.
 */
using System;

namespace ZaldeTec.Infrastructure.Helpers
{
    public interface IPostgresVersionProvider
    {
        Version GetVersion();
    }
}
