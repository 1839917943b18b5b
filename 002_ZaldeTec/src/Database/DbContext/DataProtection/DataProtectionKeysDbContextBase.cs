/*
 * EF Core context that implements IDataProtectionKeyContext, so ASP.NET Core Data Protection can
 * store its key ring through the DataProtectionKeys set.
 */
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;


namespace ZaldeTec.Database.DbContext.DataProtection;

public class DataProtectionKeysDbContextBase : Microsoft.EntityFrameworkCore.DbContext, IDataProtectionKeyContext
{
    #region "Construtores"

    public DataProtectionKeysDbContextBase(DbContextOptions<DataProtectionKeysDbContextBase> options)
        : base(options)
    {
    }

    /// <summary>
    /// Accepts untyped options so a derived context can pass its own typed options.
    /// </summary>
    protected DataProtectionKeysDbContextBase(DbContextOptions options) : base(options)
    {
    }

    #endregion

    #region "Properties"

    public DbSet<DataProtectionKey> DataProtectionKeys { get; set; }

    #endregion
}
