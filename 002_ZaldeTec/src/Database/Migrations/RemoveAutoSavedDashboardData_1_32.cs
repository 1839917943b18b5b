/*
 * EF Core migration that deletes every row of the AutoSavedDashboardData table but keeps the table
 * itself.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
[Migration("20250407162341_RemoveAutoSavedDashboardData_1_32")]
public partial class RemoveAutoSavedDashboardData_1_32 : Microsoft.EntityFrameworkCore.Migrations.Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Passing false keeps this statement inside the migration's transaction.
        migrationBuilder.Sql("TRUNCATE TABLE \"AutoSavedDashboardData\"", false);
    }

    /// <summary>
    /// Rolling back does nothing, so the removed rows stay gone.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
    }
}
