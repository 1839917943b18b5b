/*
 * Moves four PostgreSQL sequences, each shared by several tables, up to the largest Id already
 * stored across those tables, so later inserts drawing from them get unused Ids. Each call runs
 * one SELECT setval over a UNION ALL of the tables' Id columns.
 */
#nullable disable
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
	[DbContext(typeof(ZaldeTecDatabaseContext))]
	[Migration("20250423144142_UpdateConditionalSequences")]
	public partial class UpdateConditionalSequences : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// With is_called set to true, the next nextval returns the set value plus one: a
			// maximum Id of 40 gives 41, while empty tables fall back to 1 and give 2. The false
			// argument keeps the statement inside the migration transaction.
			migrationBuilder.Sql(
				"SELECT setval('\"ConditionalDisplaySequence\"', COALESCE(MAX(all_ids.\"Id\"), 1), true)\nFROM (SELECT \"Id\"\n      FROM \"DashboardItemConditionalDisplays\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"ReferenceLineConditionalDisplays\") as all_ids;",
				false);
			migrationBuilder.Sql(
				"SELECT setval('\"ConditionalFormatSequence\"', COALESCE(MAX(all_ids.\"Id\"), 1), true)\nFROM (SELECT \"Id\"\n      FROM \"LineSettingsConditionalFormats\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"MarkSettingsConditionalFormats\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"DashboardItemConditionalFormats\") as all_ids;",
				false);
			migrationBuilder.Sql(
				"SELECT setval('\"ConditionalFormattingRuleSequence\"', COALESCE(MAX(all_ids.\"Id\"), 1), true)\nFROM (SELECT \"Id\"\n      FROM \"LineSettingsConditionalFormattingRules\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"MarkSettingsConditionalFormattingRules\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"DashboardItemConditionalFormattingRules\") as all_ids;",
				false);
			// This sequence spans five condition tables, covering both formatting rules and
			// display rules.
			migrationBuilder.Sql(
				"SELECT setval('\"ConditionSequence\"', COALESCE(MAX(all_ids.\"Id\"), 1), true)\nFROM (SELECT \"Id\"\n      FROM \"LineSettingsConditionalFormattingRuleConditions\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"MarkSettingsConditionalFormattingRuleConditions\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"DashboardItemConditionalFormattingRuleConditions\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"DashboardItemConditionalDisplayConditions\"\n      UNION ALL\n      SELECT \"Id\"\n      FROM \"ReferenceLineConditionalDisplayConditions\") as all_ids;",
				false);
		}

		/// <summary>
		/// Rolling back leaves the sequence positions where Up set them.
		/// </summary>
		protected override void Down(MigrationBuilder migrationBuilder)
		{
		}
	}
}
