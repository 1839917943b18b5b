using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// Stellt den CASCADE-DELETE von DashboardItemAction auf DashboardItems
    /// wieder her (FK_DashboardItemAction_DashboardItems_DashboardItemId).
    ///
    /// Hintergrund: mit E9964-F3 wurde am 29.03.2026 (Migration
    /// <c>20260329102946_AddDashboardItemActionContainerAndFilterOperator</c>)
    /// per Hand-Migration der FK auf <c>ON DELETE RESTRICT</c> umgestellt.
    /// Grund war damals, dass <c>dashboarditem.php</c> beim Speichern eines
    /// Items bestehende Aktionen blockschreibt (DELETE + INSERT in einer
    /// TX). Mit dem Wechsel auf Upsert-Pattern (N9964-K3) ist dieses
    /// Blockschreib-Verhalten entfallen — das Item-Row-Update ist ein
    /// UPDATE ohne DELETE, also greift der CASCADE nicht mehr.
    ///
    /// Konsequenz ohne F-RestrictCascade: jede Migration, die eine Tabelle
    /// neu anlegen muss (z.B. <c>20260617140035_AddSystemRuntimeState</c>
    /// mit seinem DELETE FROM "SYSTEM_CUSTOMER"), scheitert beim Upgrade
    /// einer bestehenden ZALDETEC-Installation mit FK-Violation, sobald
    /// DashboardItemAction-Rows existieren.
    /// </summary>
    [DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260625090000_RestoreDashboardItemActionDashboardItemCascade")]
    public class RestoreDashboardItemActionDashboardItemCascade : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A key's delete action cannot be changed in place here, so it is dropped and re-added
            // under the same name. The drop must come first or the name collides.
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction");

            // Adding the key checks every existing row, so a DashboardItemId that points to no
            // DashboardItems row makes this step fail; null values pass. With Cascade, deleting a
            // dashboard item also deletes its actions instead of raising a foreign key violation.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction",
                column: "DashboardItemId",
                principalTable: "DashboardItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.Cascade);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction");

            // NoAction makes deleting an item that still has actions fail again.
            migrationBuilder.AddForeignKey(
                name: "FK_DashboardItemAction_DashboardItems_DashboardItemId",
                table: "DashboardItemAction",
                column: "DashboardItemId",
                principalTable: "DashboardItems",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }
    }
}
