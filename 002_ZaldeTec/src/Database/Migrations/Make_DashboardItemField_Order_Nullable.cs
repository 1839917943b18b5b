/*
 * Migrates the DashboardItemFields table so that Order is null exactly for system fields and set
 * for all others. Up makes the column nullable, clears Order on system rows, then adds a check
 * constraint to enforce the rule. Down drops the constraint, fills in null orders, then makes the
 * column non-nullable again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250721135145_Make_DashboardItemField_Order_Nullable")]
    public partial class Make_DashboardItemField_Order_Nullable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AlterColumn<int>(
                name: "Order",
                table: "DashboardItemFields",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer");

            // This must run after the column becomes nullable and before the constraint is added,
            // or existing system rows with an order would fail the check.
            migrationBuilder.Sql(@"
            UPDATE ""DashboardItemFields""
            SET ""Order"" = null
            WHERE ""IsSystem"" = true;
            ");

            // AND binds tighter than OR, so this reads as (system and null) or (non-system and not
            // null).
            migrationBuilder.AddCheckConstraint(
                name: "CK_DashboardItemFields_ObligatoryOrderForNonSystemFields",
                table: "DashboardItemFields",
                sql: @"""IsSystem"" = true and ""Order"" is null or ""IsSystem"" = false and ""Order"" is not null");
            
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because the backfill below gives system rows an order, which the
            // constraint forbids.
            migrationBuilder.DropCheckConstraint(
                name: "CK_DashboardItemFields_ObligatoryOrderForNonSystemFields",
                table: "DashboardItemFields");
            
            // Nulls must be filled before the column becomes NOT NULL; for example, a row with Id
            // 5 gets Order 15.
            migrationBuilder.Sql(@"
            UPDATE ""DashboardItemFields""
            SET ""Order"" = ""Id"" + 10
            WHERE ""Order"" is null;
            ");
            
            migrationBuilder.AlterColumn<int>(
                name: "Order",
                table: "DashboardItemFields",
                type: "integer",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true);
        }
    }
}
