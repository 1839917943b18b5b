/*
 * Makes the ExpressionId of dashboard item measures optional, changes its foreign key to
 * Expressions from cascade to no action, then deletes dimensions and measures that no dashboard
 * item field points to. The key must be dropped before its column is altered, and is recreated
 * afterwards. Down makes the column required again with cascade delete, but does not restore the
 * deleted rows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250910120341_Measure_ExpressionNullable")]
    public class Measure_ExpressionNullable : Migration {
        protected override void Up (MigrationBuilder migrationBuilder) {
            // The constraint covers ExpressionId, so it is removed here and recreated below with
            // the new delete rule.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures"
            );

            migrationBuilder.AlterColumn<int>(
                name: "ExpressionId",
                table: "DashboardItemMeasures",
                type: "integer",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "integer"
            );

            // With NoAction, deleting an Expression no longer deletes its measures.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction
            );

            // Passing false keeps this statement inside the migration's transaction. It deletes
            // each dimension that no DashboardItemFields row references.
            migrationBuilder.Sql(
                @"DELETE FROM public.""DashboardItemDimensions"" DIM
WHERE NOT EXISTS (
    SELECT 1
    FROM public.""DashboardItemFields"" DIF
    WHERE DIF.""DashboardItemDimensionId"" = DIM.""Id""
);"
               ,false
            );

            // A measure is kept if a field references it or if its expression has application
            // references. A null ExpressionId matches no reference row, so such a measure is
            // deleted whenever no field points to it.
            migrationBuilder.Sql(
               @"DELETE FROM ""DashboardItemMeasures"" DIM
WHERE NOT EXISTS (
    SELECT 1
    FROM ""DashboardItemFields"" DIF
    WHERE DIF.""DashboardItemMeasureId"" = DIM.""Id""
)
  AND NOT EXISTS (
    SELECT 1
    FROM ""ExpressionApplicationReferences"" EAR
    WHERE EAR.""ExpressionId"" = DIM.""ExpressionId""
);"
              ,false
           );
		}

        protected override void Down (MigrationBuilder migrationBuilder) {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures"
            );

            // This step fails while any measure still has a null ExpressionId.
            migrationBuilder.AlterColumn<int>(
                name: "ExpressionId",
                table: "DashboardItemMeasures",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldNullable: true
            );

            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemMeasures_Expressions_ExpressionId",
                table: "DashboardItemMeasures",
                column: "ExpressionId",
                principalTable: "Expressions",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade
            );
        }
    }
}
