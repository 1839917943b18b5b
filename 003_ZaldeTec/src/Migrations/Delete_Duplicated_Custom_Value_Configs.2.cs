using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251112133635_Delete_Duplicated_Custom_Value_Configs")]
public partial class Delete_Duplicated_Custom_Value_Configs
    : Migration {
    /// <inheritdoc />
    protected override void Up(
        MigrationBuilder migrationBuilder) {
    }

    /// <inheritdoc />
    protected override void Down(
        MigrationBuilder migrationBuilder) {
    }
}
