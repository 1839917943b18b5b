/*
 * Reverts a schema change by rebuilding the shared ConditionalFormats, ConditionalFormattingRules
 * and Conditions tables, copying rows into them from the per-owner tables, and then dropping those
 * tables and four sequences. The steps must run in order. The display Id default is detached from
 * its sequence first. The new tables and indexes are created before any data is copied. Parent
 * rows are copied before child rows so each foreign key finds its target. Source tables are
 * dropped only after their rows are copied, and the sequences are dropped last.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Add_ReferenceLines : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Replaces the Id default of nextval on ConditionalDisplaySequence with an identity
            // column; PostgreSQL will not drop a sequence that a column default still uses, so
            // this must precede the DropSequence calls at the end.
            migrationBuilder.AlterColumn<int>(
                name: "Id",
                table: "DashboardItemConditionalDisplays",
                type: "integer",
                nullable: false,
                oldClrType: typeof(int),
                oldType: "integer",
                oldDefaultValueSql: "nextval('\"ConditionalDisplaySequence\"')")
                .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn);

            // One row per formatting setup on a dashboard item; it points at a required target
            // field, an optional source field and the owning item, and GraphConfigKey is a
            // required integer.
            migrationBuilder.CreateTable(
                name: "ConditionalFormats",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DashboardItemId = table.Column<int>(type: "integer", nullable: false),
                    TargetFieldId = table.Column<int>(type: "integer", nullable: false),
                    SourceFieldId = table.Column<int>(type: "integer", nullable: true),
                    Target = table.Column<string>(type: "text", nullable: true),
                    GraphConfigKey = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConditionalFormats", x => x.Id);
                    // SourceFieldId is nullable, so this key is only enforced when a source field
                    // is set; deleting that field deletes the format row.
                    table.ForeignKey(
                        name: "FK_ConditionalFormats_DashboardItemFields_SourceFieldId",
                        column: x => x.SourceFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // No onDelete is given, so deleting a field still used as a format's target is
                    // rejected rather than cascaded.
                    table.ForeignKey(
                        name: "FK_ConditionalFormats_DashboardItemFields_TargetFieldId",
                        column: x => x.TargetFieldId,
                        principalTable: "DashboardItemFields",
                        principalColumn: "Id");
                    // Deleting a dashboard item removes its formats, and through the cascades
                    // below their rules and conditions too.
                    table.ForeignKey(
                        name: "FK_ConditionalFormats_DashboardItems_DashboardItemId",
                        column: x => x.DashboardItemId,
                        principalTable: "DashboardItems",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Ordered rules of a format: SortOrder gives the order, Key is optional text and Then
            // holds a jsonb payload.
            migrationBuilder.CreateTable(
                name: "ConditionalFormattingRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConditionalFormatId = table.Column<int>(type: "integer", nullable: false),
                    Key = table.Column<string>(type: "text", nullable: true),
                    SortOrder = table.Column<int>(type: "integer", nullable: false),
                    Then = table.Column<JsonDocument>(type: "jsonb", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConditionalFormattingRules", x => x.Id);
                    // The constraint name ends in a tilde because it is cut to fit PostgreSQL's
                    // 63-byte identifier limit.
                    table.ForeignKey(
                        name: "FK_ConditionalFormattingRules_ConditionalFormats_ConditionalFo~",
                        column: x => x.ConditionalFormatId,
                        principalTable: "ConditionalFormats",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // A single Conditions table serves two owners, formatting rules and conditional
            // displays, each through its own nullable foreign key.
            migrationBuilder.CreateTable(
                name: "Conditions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ConditionalFormattingRuleId = table.Column<int>(type: "integer", nullable: true),
                    DashboardItemConditionalDisplayId = table.Column<int>(type: "integer", nullable: true),
                    FilterType = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Conditions", x => x.Id);
                    // AND binds tighter than OR, so exactly one owner key must be set. For
                    // example, rule 5 with display null passes, but both null or both set is
                    // rejected.
                    table.CheckConstraint("CK_Condition_OneRefFk", "\"ConditionalFormattingRuleId\" is null and \"DashboardItemConditionalDisplayId\" is not null or \"ConditionalFormattingRuleId\" is not null and \"DashboardItemConditionalDisplayId\" is null");
                    table.ForeignKey(
                        name: "FK_Conditions_ConditionalFormattingRules_ConditionalFormatting~",
                        column: x => x.ConditionalFormattingRuleId,
                        principalTable: "ConditionalFormattingRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_Conditions_DashboardItemConditionalDisplays_DashboardItemCo~",
                        column: x => x.DashboardItemConditionalDisplayId,
                        principalTable: "DashboardItemConditionalDisplays",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each foreign key column gets its own index, which supports lookups of children by
            // parent and the cascading deletes.
            migrationBuilder.CreateIndex(
                name: "IX_ConditionalFormats_DashboardItemId",
                table: "ConditionalFormats",
                column: "DashboardItemId");

            migrationBuilder.CreateIndex(
                name: "IX_ConditionalFormats_SourceFieldId",
                table: "ConditionalFormats",
                column: "SourceFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_ConditionalFormats_TargetFieldId",
                table: "ConditionalFormats",
                column: "TargetFieldId");

            migrationBuilder.CreateIndex(
                name: "IX_ConditionalFormattingRules_ConditionalFormatId",
                table: "ConditionalFormattingRules",
                column: "ConditionalFormatId");

            migrationBuilder.CreateIndex(
                name: "IX_Conditions_ConditionalFormattingRuleId",
                table: "Conditions",
                column: "ConditionalFormattingRuleId");

            migrationBuilder.CreateIndex(
                name: "IX_Conditions_DashboardItemConditionalDisplayId",
                table: "Conditions",
                column: "DashboardItemConditionalDisplayId");

            // Copies formats with their existing Id values so rules copied next still match their
            // parent; explicit Ids are accepted because the column is identity by default.
            migrationBuilder.Sql(@"insert into ""ConditionalFormats""
(""Id"", ""DashboardItemId"", ""TargetFieldId"", ""SourceFieldId"", ""Target"", ""GraphConfigKey"")
select ""Id"", ""DashboardItemId"", ""TargetFieldId"", ""SourceFieldId"", ""Target"", ""GraphConfigKey""
from ""DashboardItemConditionalFormats"";");

            // Renames DashboardItemConditionalFormatId to ConditionalFormatId on the way in; this
            // insert needs the formats from the previous step to exist or the foreign key rejects
            // it.
            migrationBuilder.Sql(@"insert into ""ConditionalFormattingRules""
(""Id"", ""ConditionalFormatId"", ""Key"", ""Then"", ""SortOrder"")
select ""Id"", ""DashboardItemConditionalFormatId"", ""Key"", ""Then"", ""SortOrder""
from ""DashboardItemConditionalFormattingRules"";");

            // Fills only ConditionalFormattingRuleId and leaves the display key null, which
            // satisfies the one-owner check.
            migrationBuilder.Sql(@"insert into ""Conditions""
(""Id"", ""ConditionalFormattingRuleId"", ""FilterType"", ""Value"")
select ""Id"", ""DashboardItemConditionalFormattingRuleId"", ""FilterType"", ""Value""
from ""DashboardItemConditionalFormattingRuleConditions"";");


            // Fills only the display key. Rows from this table and the previous one share the
            // Conditions primary key, so an Id found in both sources makes this insert fail.
            migrationBuilder.Sql(@"insert into ""Conditions""
(""Id"", ""DashboardItemConditionalDisplayId"", ""FilterType"", ""Value"")
select ""Id"", ""DashboardItemConditionalDisplayId"", ""FilterType"", ""Value""
from ""DashboardItemConditionalDisplayConditions"";");

            // Only rows owned by dashboard items were copied above; the LineSettings, MarkSettings
            // and ReferenceLine condition, rule, display and format rows are removed with their
            // tables. DashboardItemConditionalDisplays is kept.
            migrationBuilder.DropTable(
                name: "DashboardItemConditionalDisplayConditions");

            migrationBuilder.DropTable(
                name: "DashboardItemConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "LineSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "MarkSettingsConditionalFormattingRuleConditions");

            migrationBuilder.DropTable(
                name: "ReferenceLineConditionalDisplayConditions");

            // Drops continue in a fixed order: condition tables first, then rule and display
            // tables, then format tables, and finally the LineSettings, MarkSettings and
            // ReferenceLines tables.
            migrationBuilder.DropTable(
                name: "DashboardItemConditionalFormattingRules");

            migrationBuilder.DropTable(
                name: "LineSettingsConditionalFormattingRules");

            migrationBuilder.DropTable(
                name: "MarkSettingsConditionalFormattingRules");

            migrationBuilder.DropTable(
                name: "ReferenceLineConditionalDisplays");

            migrationBuilder.DropTable(
                name: "DashboardItemConditionalFormats");

            migrationBuilder.DropTable(
                name: "LineSettingsConditionalFormats");

            migrationBuilder.DropTable(
                name: "MarkSettingsConditionalFormats");

            migrationBuilder.DropTable(
                name: "LineSettings");

            migrationBuilder.DropTable(
                name: "MarkSettings");

            migrationBuilder.DropTable(
                name: "ReferenceLines");

            // Safe to drop only now, after the Id column change at the top removed the default
            // that called ConditionalDisplaySequence.
            migrationBuilder.DropSequence(
                name: "ConditionalDisplaySequence");

            migrationBuilder.DropSequence(
                name: "ConditionalFormatSequence");

            migrationBuilder.DropSequence(
                name: "ConditionalFormattingRuleSequence");

            migrationBuilder.DropSequence(
                name: "ConditionSequence");
        }
    }
}
