/*
 * Enforces that no dimension filter relationship points a dimension at itself. Up first removes
 * existing self-referencing rows and then adds a check constraint, while Down only drops the
 * constraint.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260507141059_AddDimensionFilterRelationshipSelfLoopConstraint")]
    public partial class AddDimensionFilterRelationshipSelfLoopConstraint : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The DELETE must come first, because adding the CHECK constraint validates rows
            // already in the table and would fail on any leftover self-loop.
            migrationBuilder.Sql(
                """
                DELETE FROM dimension_filter_relationship
                WHERE child_dimension_id = parent_dimension_id;

                ALTER TABLE dimension_filter_relationship
                ADD CONSTRAINT ck_dimension_filter_relationship_no_self_loop
                CHECK (child_dimension_id <> parent_dimension_id);
                """
            );
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Self-loop rows removed by Up are not restored, and IF EXISTS keeps this step from
            // failing when the constraint is absent.
            migrationBuilder.Sql(
                """
                ALTER TABLE dimension_filter_relationship
                DROP CONSTRAINT IF EXISTS ck_dimension_filter_relationship_no_self_loop;
                """
            );
        }
    }
}
