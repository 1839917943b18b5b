/*
 * Rewrites saved dashboard JSON so its application reference holds the application's external
 * identifier rather than its internal Id.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251110113324_Replace_App_Id_In_Auto_Saved_Data")]
    public partial class Replace_App_Id_In_Auto_Saved_Data : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows whose dashboard.application_id text equals an application Id, with a
            // non-null ExternalId, change; the value becomes a JSON string.
            migrationBuilder.Sql("""
UPDATE "AutoSavedDashboardData" AS ASData
SET "DataTyped" = jsonb_set(
        ASData."DataTyped",
        '{dashboard,application_id}',
        to_jsonb(APP."ExternalId"::text))
FROM "Applications" AS APP
WHERE APP."Id"::text = ASData."DataTyped" -> 'dashboard' ->> 'application_id'
  AND ASData."DataTyped" -> 'dashboard' ->> 'application_id' IS NOT NULL
  AND APP."ExternalId" IS NOT NULL
""", suppressTransaction: false);
        }

        /// <summary>
        /// Empty, so rolling back keeps the external identifiers.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
