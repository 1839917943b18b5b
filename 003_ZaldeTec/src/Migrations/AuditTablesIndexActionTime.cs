/*
 * Adds an EF Core schema step that indexes the ActionTime column of four audit tables, and
 * reverses it. Up creates one single-column index per table and Down drops the same indexes by
 * name, so the two lists must stay matched. The Migration attribute's id sets where this step runs
 * among the context's other migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;
#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250704124657_AuditTablesIndexActionTime")]
    public partial class AuditTablesIndexActionTime : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No unique flag is passed, so the index is non-unique and rows that share an
            // ActionTime are still allowed.
            migrationBuilder.CreateIndex(
                name: "IX_AuditRecords_ActionTime",
                table: "AuditRecords",
                column: "ActionTime");

            migrationBuilder.CreateIndex(
                name: "IX_EventAuditRecords_ActionTime",
                table: "EventAuditRecords",
                column: "ActionTime");

            migrationBuilder.CreateIndex(
                name: "IX_ApiAuditRecords_ActionTime",
                table: "ApiAuditRecords",
                column: "ActionTime");

            migrationBuilder.CreateIndex(
                name: "IX_SecurityAuditRecords_ActionTime",
                table: "SecurityAuditRecords",
                column: "ActionTime");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each name here repeats one created in Up, since DropIndex finds the index by its
            // name and table.
            migrationBuilder.DropIndex(
                name: "IX_AuditRecords_ActionTime",
                table: "AuditRecords");

            migrationBuilder.DropIndex(
                name: "IX_EventAuditRecords_ActionTime",
                table: "EventAuditRecords");

            migrationBuilder.DropIndex(
                name: "IX_ApiAuditRecords_ActionTime",
                table: "ApiAuditRecords");

            migrationBuilder.DropIndex(
                name: "IX_SecurityAuditRecords_ActionTime",
                table: "SecurityAuditRecords");
        }
    }
}
