/*
 * An Entity Framework Core migration that renames the token table, its access-token index and its
 * primary key from the UserTokens naming to PixUserTokens, with Down undoing each step in the same
 * order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250207152354_MergeContexts")]
    public partial class MergeContexts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is dropped and re-added on Id so its constraint name matches the new table
            // name.
            migrationBuilder.DropPrimaryKey("PK_UserTokens",  "UserTokens");
            migrationBuilder.RenameTable("UserTokens", newName: "PixUserTokens");
            // The new table name is passed because the rename above has already run.
            migrationBuilder.RenameIndex("IX_UserTokens_AccessToken", newName: "IX_PixUserTokens_AccessToken", table: "PixUserTokens");
            migrationBuilder.AddPrimaryKey("PK_PixUserTokens", "PixUserTokens", "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The reverse of Up, step by step.
            migrationBuilder.DropPrimaryKey("PK_PixUserTokens",  "PixUserTokens");
            migrationBuilder.RenameTable("PixUserTokens", newName: "UserTokens");
            migrationBuilder.RenameIndex("IX_PixUserTokens_AccessToken", newName: "IX_UserTokens_AccessToken", table: "UserTokens");
            migrationBuilder.AddPrimaryKey("PK_UserTokens", "UserTokens", "Id");
        }
    }
}
