/*
 * An EF Core migration that runs a SQL script read from disk, then swaps non-unique indexes on
 * three reference tables for unique ones. Down swaps them back.
 */
using System;
using System.IO;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250808081256_Recreate_Expression_Reference_And_Clear_Dublicate")]
    public partial class Recreate_Expression_Reference_And_Clear_Dublicate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The path is resolved against AppContext.BaseDirectory, so the .sql file must be
            // present in the build output. If it is missing, File.ReadAllText throws and Up queues
            // no operations.
            var sqlFile = Path.Combine(AppContext.BaseDirectory, "Migrations/Sql/DataConfigs/recreate_expression_reference_and_clear_dublicate.sql");
            // Operations run in the order they are queued, so this script runs before the unique
            // indexes below are created. Those index creations fail if duplicate key values still
            // exist.
            migrationBuilder.Sql(File.ReadAllText(sqlFile));

            // The old single-column indexes are dropped before their replacements are created.
            migrationBuilder.DropIndex(
                name: "IX_NestedExpressionReferences_ParentId",
                table: "NestedExpressionReferences");

            migrationBuilder.DropIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId",
                table: "ExpressionFieldReferences");

            migrationBuilder.DropIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences");

            // The composite unique index rejects a second row with the same pair, for example
            // (ParentId 1, ChildId 2) twice.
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

            // This reuses the name dropped above, so that drop must come first. The index is now
            // unique, allowing at most one row per ExpressionId.
            migrationBuilder.CreateIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences",
                column: "ExpressionId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down has no SQL step, so any row changes made by the script remain after rollback.
            migrationBuilder.DropIndex(
                name: "IX_NestedExpressionReferences_ParentId_ChildId",
                table: "NestedExpressionReferences");

            migrationBuilder.DropIndex(
                name: "IX_ExpressionFieldReferences_DataSetFieldId_ExpressionId",
                table: "ExpressionFieldReferences");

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

            // The name matches the unique index dropped above, so it is only recreated, as
            // non-unique, after that drop.
            migrationBuilder.CreateIndex(
                name: "IX_ExpressionApplicationReferences_ExpressionId",
                table: "ExpressionApplicationReferences",
                column: "ExpressionId");
        }
    }
}
