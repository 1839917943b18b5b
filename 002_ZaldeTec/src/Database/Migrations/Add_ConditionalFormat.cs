/*
 * Creates a conditional_formattings table that holds start and end values and colors plus a format
 * string, each row tied to one visual, and drops it again on rollback. Up creates the table with
 * its keys first and then the unique index on visual_id; Down removes the whole table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250127152022_Add_ConditionalFormat")]
    public partial class Add_ConditionalFormat : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All columns are non-nullable, so every row must supply a format, both values and
            // both colors; id is an identity-by-default column, so PostgreSQL generates it unless
            // a value is given explicitly.
            migrationBuilder.CreateTable(
                name: "conditional_formattings",
                columns: table => new
                {
                    id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    visual_id = table.Column<int>(type: "integer", nullable: false),
                    format = table.Column<string>(type: "text", nullable: false),
                    start_value = table.Column<string>(type: "text", nullable: false),
                    end_value = table.Column<string>(type: "text", nullable: false),
                    start_color = table.Column<string>(type: "text", nullable: false),
                    end_color = table.Column<string>(type: "text", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("pk_conditional_formattings", x => x.id);
                    // With cascade delete, removing a visual also deletes its conditional
                    // formatting row.
                    table.ForeignKey(
                        name: "fk_conditional_formattings_visuals_visual_id",
                        column: x => x.visual_id,
                        principalTable: "visuals",
                        principalColumn: "id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Being unique, this index allows at most one formatting row per visual; inserting a
            // second row with the same visual_id fails.
            migrationBuilder.CreateIndex(
                name: "ix_conditional_formattings_visual_id",
                table: "conditional_formattings",
                column: "visual_id",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its primary key, foreign key and index, so none of
            // them is removed separately.
            migrationBuilder.DropTable(
                name: "conditional_formattings");
        }
    }
}
