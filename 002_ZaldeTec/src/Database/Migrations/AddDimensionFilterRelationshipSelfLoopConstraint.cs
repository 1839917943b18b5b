/*
 * Migration that deletes DimensionFilterRelationships rows whose left and right filter are the
 * same, then forbids such rows with a CHECK constraint.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260507141059_AddDimensionFilterRelationshipSelfLoopConstraint")]
    public partial class AddDimensionFilterRelationshipSelfLoopConstraint : Migration
    {
        /// <summary>
        /// The delete runs first because adding the constraint checks the rows already in the
        /// table, so any remaining self-loop would make it fail.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Удаление self-loop записей (LeftFilterId == RightFilterId)
            migrationBuilder.Sql(
                "DELETE FROM \"DimensionFilterRelationships\"\nWHERE \"LeftFilterId\" = \"RightFilterId\";");

            // Добавление CHECK-ограничения для предотвращения self-loop
            migrationBuilder.AddCheckConstraint(
                name: "CK_DimensionFilterRelationships_DifferentFilters",
                table: "DimensionFilterRelationships",
                sql: @"""LeftFilterId"" != ""RightFilterId""");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the constraint is removed; the rows deleted in Up are not restored.
            migrationBuilder.DropCheckConstraint(
                name: "CK_DimensionFilterRelationships_DifferentFilters",
                table: "DimensionFilterRelationships");
        }
    }
}
