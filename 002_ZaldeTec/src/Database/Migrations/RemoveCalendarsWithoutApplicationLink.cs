/*
 * Deletes calendar datasets that are not linked to the application whose Id they are named after.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

public class RemoveCalendarsWithoutApplicationLink : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // A dataset counts as an application's calendar when its Type is 1 and its Name starts
        // with that application's Id and "_calendar_". The left join keeps only pairs with no
        // ApplicationDataSets row.
        migrationBuilder.Sql(
            """
            delete from "EtlTables" where "Id" in
            (select dataset."Id"  from "Applications" app
            join "EtlTables" dataset on
                dataset."Type" = 1
                and
                dataset."Name" like (app."Id" || '_calendar_%')
                left join public."ApplicationDataSets" ADS on
                    app."Id" = ADS."ApplicationId"
                        and
                    dataset."Id" = ADS."DataSetId"
            where ADS."Id" is null)
            """
        );
    }
}
