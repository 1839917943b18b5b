/*
 * EF Core migration that, when applied, sets IsLocked to false on every Restrictions row through
 * raw SQL; rolling it back changes nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260415144916_SetRestrictionsIsLockedToFalse")]
    public partial class SetRestrictionsIsLockedToFalse : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Passing false keeps the update inside the migration's transaction, and the quoted
            // identifiers keep their exact casing.
            migrationBuilder.Sql("UPDATE \"Restrictions\" SET \"IsLocked\" = false", false);
        }

        /// <summary>
        /// The earlier IsLocked values are not saved, so reverting leaves all rows unlocked.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
