using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// The application's publication status (Application.Status); existing rows take 0
    /// (ApplicationStatusEnum.None).
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20261214000002_AddApplicationStatus")]
    public partial class AddApplicationStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<int>(name: "Status", table: "Applications", type: "integer", nullable: false, defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(name: "Status", table: "Applications");
        }
    }
}
