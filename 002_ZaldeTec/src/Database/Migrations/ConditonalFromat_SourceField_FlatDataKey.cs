/*
 * Migration that gives a generated flat data key to every dashboard item field that a conditional
 * format uses as its source field and that has no key yet; the Down step leaves the data as is.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250207115215_ConditonalFromat_SourceField_FlatDataKey")]
    public partial class ConditonalFromat_SourceField_FlatDataKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each updated row gets its own 32-character hex key, a random UUID with the dashes
            // stripped. Formats whose source field id matches no field pass the subquery but match
            // no row in the outer where, so they change nothing. Fields that already have a key
            // are left alone.
            migrationBuilder.Sql(
                """
                update "DashboardItemFields"
                set "FlatDataKey" = replace(gen_random_uuid()::text, '-', '')
                from (select "SourceFieldId"
                      from "ConditionalFormats"
                               left join "DashboardItemFields" source on "SourceFieldId" = source."Id"
                      where source."FlatDataKey" is null) as subquery
                where "DashboardItemFields"."Id" = subquery."SourceFieldId";
                """,
                suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {

        }
    }
}
