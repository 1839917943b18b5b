/*
 * Renames three PascalCase keys to camelCase inside the jsonb "Then" column of the dashboard
 * conditional-formatting rules, using plain text replacement in one SQL statement. Down is empty,
 * so rolling back keeps the renamed keys.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
	/// <inheritdoc />
	[DbContext( typeof( ZaldeTecDatabaseContext ) )]
	[Migration( "20251120130909_fix_pascal_case_in_then_json_in_cf" )]
	public partial class fix_pascal_case_in_then_json_in_cf: Migration
	{
		/// <inheritdoc />
		protected override void Up( MigrationBuilder migrationBuilder )
		{
			// The value is cast to text, and each REPLACE matches the key with its double quotes,
			// so "MaxColor": becomes "maxColor":. The result is cast back to jsonb, and NULL rows
			// are skipped.
			migrationBuilder.Sql($@"
                UPDATE ""DashboardItemConditionalFormattingRules""
                SET ""Then"" = (
                    REPLACE(
                        REPLACE(
                            REPLACE(""Then""::text,
                                        '""MaxColor""', '""maxColor""'),
                                            '""MinColor""', '""minColor""'),
                                                '""ZeroColor""', '""zeroColor""')::jsonb)
                WHERE ""Then"" IS NOT NULL;
            ", suppressTransaction: false);
		}

		/// <inheritdoc />
		protected override void Down( MigrationBuilder migrationBuilder )
		{

		}
	}
}
