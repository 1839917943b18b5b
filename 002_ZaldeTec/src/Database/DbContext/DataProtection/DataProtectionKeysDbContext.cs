/*
 * Concrete EF Core context for data-protection keys; it passes its typed options to the shared
 * base.
 */
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Database.DbContext.DataProtection;

public class DataProtectionKeysDbContext(DbContextOptions<DataProtectionKeysDbContext> options) : DataProtectionKeysDbContextBase(options);
