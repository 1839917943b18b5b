using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// Copies the legacy ValuesUseMarks config key “e9de625ecc178eb200ede763” to the current
    /// official key “b57eeebbdeaa2a8b48f51980” for all affected dashboard items.
    /// It also keeps the legacy key in the json to allow to downgrade to the older
    /// version of ZALDETEC.
    /// </summary>
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260414121402_FixValuesUseMarksGraphConfig")]
    public partial class FixValuesUseMarksGraphConfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only object rows that hold the legacy key and lack the current one are updated. This
            // means an existing current value is never overwritten, and running the statement
            // again changes nothing. jsonb_set adds the current key with the same value and leaves
            // the legacy key in place.
            migrationBuilder.Sql(@"
                UPDATE ""DashboardItems""
                SET ""FlatGraphConfigs"" = jsonb_set(
                  ""FlatGraphConfigs"",
                  '{b57eeebbdeaa2a8b48f51980}',
                  ""FlatGraphConfigs"" -> 'e9de625ecc178eb200ede763'
                )
                WHERE
                  ""GraphType"" IN
                  (1, 2, 3, 4) --area, line, bar, column
                  AND ""FlatGraphConfigs"" IS NOT NULL
                  AND jsonb_typeof(""FlatGraphConfigs"") = 'object'
                  AND ""FlatGraphConfigs"" ? 'e9de625ecc178eb200ede763'
                  AND NOT (""FlatGraphConfigs"" ? 'b57eeebbdeaa2a8b48f51980');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
