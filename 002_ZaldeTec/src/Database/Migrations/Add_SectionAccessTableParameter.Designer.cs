using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250717104917_Add_SectionAccessTableParameter")]
    public partial class Add_SectionAccessTableParameter : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "SectionAccessTableParameters",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false, defaultValueSql: "nextval('\"EtlTableParameterSequence\"')"),
                    EtlTableId = table.Column<int>(type: "integer", nullable: false),
                    ParamterName = table.Column<string>(type: "text", nullable: true),
                    ParameterType = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SectionAccessTableParameters", x => x.Id);
                    table.ForeignKey(
                        name: "FK_SectionAccessTableParameters_SectionAccessTables_EtlTableId",
                        column: x => x.EtlTableId,
                        principalTable: "SectionAccessTables",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateIndex(
                name: "IX_SectionAccessTableParameters_EtlTableId",
                table: "SectionAccessTableParameters",
                column: "EtlTableId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "SectionAccessTableParameters");
        }
    }
}
