/*
 * Schema migration on ApplicationDataSources that adds a partial unique index through raw SQL, a
 * lookup index on ApplicationID and a foreign key from that column to ApplicationReports. Down
 * removes the foreign key and the ApplicationID index.
 */
#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251202081126_AddUniqConstrainOnApplicationDataSources")]
    public partial class AddUniqConstrainOnApplicationDataSources : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Only rows with IsSingleQueryForApplication true and DateTimeDeleted null enter this
            // index, and they all share the key value true, so the whole table can hold at most
            // one such live row; rows that are false or soft-deleted are never constrained.
            migrationBuilder.Sql(
                """
                -- auto-generated definition
                create unique index ux_applicationsources_non_unique
                    on public."ApplicationDataSources" ("IsSingleQueryForApplication")
                    where ("IsSingleQueryForApplication" AND "DateTimeDeleted" IS NULL);

                """
            );

            // Non-unique, so many data source rows may share one ApplicationID.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationDataSources_ApplicationID",
                table: "ApplicationDataSources",
                column: "ApplicationID");

            // Restrict blocks deleting an ApplicationReports row while data sources still
            // reference its ApplicationID.
            migrationBuilder.AddForeignKey(
                name: "FK_ApplicationDataSources_ApplicationReports_ApplicationID",
                table: "ApplicationDataSources",
                column: "ApplicationID",
                principalTable: "ApplicationReports",
                principalColumn: "ApplicationID",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Restrict);
        }

        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Removes the foreign key before the index, the reverse of the order Up created them.
            migrationBuilder.DropForeignKey(
                name: "FK_ApplicationDataSources_ApplicationReports_ApplicationID",
                table: "ApplicationDataSources");

            migrationBuilder.DropIndex(
                name: "IX_ApplicationDataSources_ApplicationID",
                table: "ApplicationDataSources");
        }
    }
}
