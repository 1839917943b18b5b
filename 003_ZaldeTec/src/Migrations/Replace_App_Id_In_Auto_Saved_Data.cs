/*
 * Rewrites the application id stored inside each auto-saved dashboard's JSON to that application's
 * external id, using a single PostgreSQL UPDATE ... FROM that joins Applications on its Id as
 * text; Down does nothing, so the change is not undone.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251110113324_Replace_App_Id_In_Auto_Saved_Data")]
    public partial class Replace_App_Id_In_Auto_Saved_Data : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // jsonb_set writes the external id as a JSON string at the dashboard path; doubled
            // braces yield the literal path array. Rows without the key, with no matching Id, or
            // whose application has a null ExternalId are left unchanged, e.g. "42" becomes "abc"
            // only when application 42 has ExternalId "abc".
            migrationBuilder.Sql(
                $@"UPDATE ""{nameof(AutoSavedDashboardData)}"" AS ASData
SET ""{nameof(AutoSavedDashboardData.DataTyped)}"" = jsonb_set(
        ASData.""{nameof(AutoSavedDashboardData.DataTyped)}"",
        '{{dashboard,{AutoSavedDashboardDataJsonBody.PropertyNames.ApplicationId}}}',
        to_jsonb(APP.""{nameof(Application.ExternalId)}""::text))
FROM ""{nameof(ZaldeTecDatabaseContext.Applications)}"" AS APP
WHERE APP.""Id""::text = ASData.""{nameof(AutoSavedDashboardData.DataTyped)}"" -> 'dashboard' ->> '{AutoSavedDashboardDataJsonBody.PropertyNames.ApplicationId}'
  AND ASData.""{nameof(AutoSavedDashboardData.DataTyped)}"" -> 'dashboard' ->> '{AutoSavedDashboardDataJsonBody.PropertyNames.ApplicationId}' IS NOT NULL
  AND APP.""{nameof(Application.ExternalId)}"" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
