#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250306072830_SetCascadeOnDeleteInFkFilterBookmarksToDashboards")]
    public partial class SetCascadeOnDeleteInFkFilterBookmarksToDashboards : Migration
    {
    }
}
