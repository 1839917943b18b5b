/*
 * Adds a required boolean column named HasNestedExpressions, defaulting to false, to four
 * expression-reference tables, and removes those same four columns when rolled back. The four
 * tables are handled the same way in both directions, so a rollback leaves their other columns
 * untouched.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20241106150512_Add_NestedExpressionReferences")]
    public partial class Add_NestedExpressionReferences : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so the false default is what fills rows that already
            // exist; without it the column could not be added to a table that holds rows.
            migrationBuilder.AddColumn<bool>(
                name: "HasNestedExpressions",
                table: "GlobalProcedureExecutionExpressionReferences",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "HasNestedExpressions",
                table: "EntityProcedureExecutionExpressionReferences",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Same column and default as above; each table gets its own copy of the flag.
            migrationBuilder.AddColumn<bool>(
                name: "HasNestedExpressions",
                table: "EntityExpressionReferences",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "HasNestedExpressions",
                table: "EntityDefaultValueExpressionReferences",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops each column together with every value stored in it, so the flags
            // cannot be recovered by running Up again.
            migrationBuilder.DropColumn(
                name: "HasNestedExpressions",
                table: "GlobalProcedureExecutionExpressionReferences");

            migrationBuilder.DropColumn(
                name: "HasNestedExpressions",
                table: "EntityProcedureExecutionExpressionReferences");

            migrationBuilder.DropColumn(
                name: "HasNestedExpressions",
                table: "EntityExpressionReferences");

            // Each column is dropped on its own, so the order of these four drops does not matter.
            migrationBuilder.DropColumn(
                name: "HasNestedExpressions",
                table: "EntityDefaultValueExpressionReferences");
        }
    }
}
