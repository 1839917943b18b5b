#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250328161146_AddUniqueIndexToApplicationIdInApplicationViewSettings")]
    public partial class AddUniqueIndexToApplicationIdInApplicationViewSettings : Migration
    {
    }
}
