using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250923154956_SyncDbSchemaAfterRemoveCustomMigrations")]
    public partial class SyncDbSchemaAfterRemoveCustomMigrations : Migration
    {
    }
}
