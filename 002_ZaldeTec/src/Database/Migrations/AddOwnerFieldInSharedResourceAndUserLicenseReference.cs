/*
 * Reshapes the database so that each license reference belongs to exactly one existing user and
 * each shared resource's owner, if set, is an existing user. Up first runs raw SQL to remove or
 * clear rows that would break the new rules. Only then does it tighten the column, make the index
 * unique and add the foreign keys, because each of those steps would fail on bad data. Down undoes
 * only the schema changes, so deleted or cleared rows stay gone.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260226091734_AddOwnerFieldInSharedResourceAndUserLicenseReference")]
    public partial class AddOwnerFieldInSharedResourceAndUserLicenseReference : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Removes references with no user or a user that no longer exists, so the later NOT
            // NULL change and foreign key succeed.
            migrationBuilder.Sql(@"
                DELETE FROM ""UserLicenseReferences"" ulr
                    WHERE ulr.""UserId"" IS NULL
                    OR NOT EXISTS (
                        SELECT 1
                        FROM ""AspNetUsers"" u
                        WHERE u.""Id"" = ulr.""UserId""
                    );
            ");

            // Keeps one reference per user: rows are numbered from the highest Id down, and all
            // but the first are deleted. For example, Ids 3 and 7 for one user give 7 the number
            // 1, so 3 is deleted.
            migrationBuilder.Sql(@"
                DELETE FROM ""UserLicenseReferences"" ulr
                USING (
                    SELECT ""Id""
                    FROM (
                        SELECT
                            ""Id"",
                            ROW_NUMBER() OVER (PARTITION BY ""UserId"" ORDER BY ""Id"" DESC) AS rn
                        FROM ""UserLicenseReferences""
                    ) t
                    WHERE t.rn > 1
                ) dup
                WHERE ulr.""Id"" = dup.""Id"";
            ");

            // Clears owners that point to missing users so the foreign key can be added; rows
            // whose owner is already NULL are left alone.
            migrationBuilder.Sql(@"
                UPDATE ""SharedResources"" SET ""OwnerId"" = NULL WHERE ""OwnerId"" NOT IN (SELECT ""Id"" FROM ""AspNetUsers"");
            ");

            // No NULLs remain after the first delete, so no existing row needs the empty-string
            // default.
            migrationBuilder.AlterColumn<string>(
                name: "UserId",
                table: "UserLicenseReferences",
                type: "text",
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "text",
                oldNullable: true);

            // The old index is dropped and rebuilt as unique, which relies on the duplicate delete
            // above.
            migrationBuilder.DropIndex(
                name: "IX_UserLicenseReferences_UserId",
                table: "UserLicenseReferences");

            migrationBuilder.CreateIndex(
                name: "IX_UserLicenseReferences_UserId",
                table: "UserLicenseReferences",
                column: "UserId",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_SharedResources_OwnerId",
                table: "SharedResources",
                column: "OwnerId");

            // SetNull matches the cleanup above: deleting a user leaves the resource in place with
            // no owner.
            migrationBuilder.AddForeignKey(
                name: "FK_SharedResources_AspNetUsers_OwnerId",
                table: "SharedResources",
                column: "OwnerId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);

            // Cascade removes a user's license reference when that user is deleted.
            migrationBuilder.AddForeignKey(
                name: "FK_UserLicenseReferences_AspNetUsers_UserId",
                table: "UserLicenseReferences",
                column: "UserId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped before the indexes they use.
            migrationBuilder.DropForeignKey(
                name: "FK_SharedResources_AspNetUsers_OwnerId",
                table: "SharedResources");

            migrationBuilder.DropForeignKey(
                name: "FK_UserLicenseReferences_AspNetUsers_UserId",
                table: "UserLicenseReferences");

            migrationBuilder.DropIndex(
                name: "IX_UserLicenseReferences_UserId",
                table: "UserLicenseReferences");

            migrationBuilder.CreateIndex(
                name: "IX_UserLicenseReferences_UserId",
                table: "UserLicenseReferences",
                column: "UserId");

            migrationBuilder.DropIndex(
                name: "IX_SharedResources_OwnerId",
                table: "SharedResources");

            // Rows deleted or cleared by Up are not restored.
            migrationBuilder.AlterColumn<string>(
                name: "UserId",
                table: "UserLicenseReferences",
                type: "text",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "text");
        }
    }
}
