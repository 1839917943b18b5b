/*
 * Adds a non-unique index on the ActionTime column of each of four audit tables, and Down drops
 * the same four indexes by name so a rollback restores the prior schema. The DbContext and
 * Migration attributes bind this class to the ZaldeTecDatabaseContext model and give EF Core the
 * identifier that orders it among other migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250704124657_AuditTablesIndexActionTime")]
    /// <inheritdoc />
    public partial class AuditTablesIndexActionTime : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreateIndex without unique: true builds a plain index, so rows that share an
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
            // Each DropIndex name must match the name created in Up exactly, or rolling back fails
            // on a missing index.
            migrationBuilder.DropIndex(
                name: "IX_AuditRecords_ActionTime",
                table: "AuditRecords");

            migrationBuilder.DropIndex(
                name: "IX_EventAuditRecords_ActionTime",
                table: "EventAuditRecords");

            migrationBuilder.DropIndex(
                name: "IX_ApiAuditRecords_ActionTime",
                table: "ApiAuditRecords");

            // The drop order does not matter, since each index sits on its own table and none
            // depends on another.
            migrationBuilder.DropIndex(
                name: "IX_SecurityAuditRecords_ActionTime",
                table: "SecurityAuditRecords");
        }
    }
}
