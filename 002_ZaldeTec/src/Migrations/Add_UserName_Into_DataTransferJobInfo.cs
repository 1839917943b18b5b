/*
 * EF Core migration that adds a nullable text "UserName" column to "DataTransferJobInfos" on
 * upgrade and removes it on downgrade.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251114123341_Add_UserName_Into_DataTransferJobInfo")]
    public partial class Add_UserName_Into_DataTransferJobInfo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Raw SQL with IF NOT EXISTS lets Up succeed even when the column already exists, and
            // existing rows get NULL.
            migrationBuilder.Sql(
                "ALTER TABLE \"DataTransferJobInfos\"\nADD COLUMN IF NOT EXISTS \"UserName\" text NULL;"
            );
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Unlike Up, this drop has no existence check and discards any stored user names.
            migrationBuilder.DropColumn(
                name: "UserName",
                table: "DataTransferJobInfos");
        }
    }
}
