/*
 * Replaces plain indexes on the expression reference tables with unique ones. Up first runs an
 * external SQL script, then drops three single-column indexes and creates unique indexes in their
 * place: two composite ones and one on ExpressionId alone. Down changes only the indexes back to
 * their non-unique single-column form and leaves the script's data changes as they are.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;
using System.IO;
using System;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250808081256_Recreate_Expression_Reference_And_Clear_Dublicate")]
    public partial class Recreate_Expression_Reference_And_Clear_Dublicate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The script path is resolved against the application's base directory, so the file
            // must be deployed next to the built assemblies; File.ReadAllText throws if it is
            // absent, and the migration then fails before any operation runs.
            string sqlFilePath = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/recreate_expression_reference_and_clear_dublicate.sql");

            // Operations run in the order they are added, so this script executes before the
            // unique indexes below are created; any rows that still share indexed values would
            // make those CreateIndex steps fail.
            migrationBuilder.Sql(File.ReadAllText(sqlFilePath));

            migrationBuilder.DropIndex(
                name: "IX_NestedExpressionReferences_ParentId",
                table: "NestedExpressionReferences");

            migrationBuilder.DropIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId",
                table: "ExpressionFieldReferences");

            // This index is dropped even though one with the same name is created below, because
            // its uniqueness changes and the old definition must be gone before the name is
            // reused.
            migrationBuilder.DropIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences");

            // Uniqueness covers the pair, so (1,2) and (1,3) can both exist but a second (1,2) is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_NestedExpressionReferences_ParentId_ChildId",
                table: "NestedExpressionReferences",
                columns: new[] { "ParentId", "ChildId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId_ExpressionId",
                table: "ExpressionFieldReferences",
                columns: new[] { "DataSetFieldId", "ExpressionId" },
                unique: true);

            // Unique on ExpressionId alone, so each expression can have at most one row in this
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences",
                column: "ExpressionId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_NestedExpressionReferences_ParentId_ChildId",
                table: "NestedExpressionReferences");

            migrationBuilder.DropIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId_ExpressionId",
                table: "ExpressionFieldReferences");

            // Dropped first so that the non-unique index with the same name can be created at the
            // end.
            migrationBuilder.DropIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences");

            migrationBuilder.CreateIndex(
                name: "IX_NestedExpressionReferences_ParentId",
                table: "NestedExpressionReferences",
                column: "ParentId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId",
                table: "ExpressionFieldReferences",
                column: "DataSetFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences",
                column: "ExpressionId");
        }
    }
}
