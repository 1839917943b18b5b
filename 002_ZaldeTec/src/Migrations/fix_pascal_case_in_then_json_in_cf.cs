/*
 * An EF Core migration that renames the three color keys in each stored conditional-formatting
 * rule's JSON from PascalCase to camelCase; its Down step is empty, so rolling back leaves the
 * renamed keys.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251120130909_fix_pascal_case_in_then_json_in_cf")]
    public partial class fix_pascal_case_in_then_json_in_cf : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The jsonb column is cast to text so the nested REPLACE calls can rewrite key names,
            // then cast back to jsonb. Matching includes the quotes, so "MaxColor":"#f00" becomes
            // "maxColor":"#f00". Rows with a NULL value are skipped.
            migrationBuilder.Sql(@"
                UPDATE ""DashboardItemConditionalFormattingRules""
                SET ""Then"" = (
                    REPLACE(
                        REPLACE(
                            REPLACE(""Then""::text,
                                        '""MaxColor""', '""maxColor""'),
                                            '""MinColor""', '""minColor""'),
                                                '""ZeroColor""', '""zeroColor""')::jsonb)
                WHERE ""Then"" IS NOT NULL;
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
