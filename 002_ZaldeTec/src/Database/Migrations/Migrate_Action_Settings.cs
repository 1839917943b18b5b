/*
 * Converts stored dashboard item actions into a new shape: for each DashboardItems row whose
 * GraphConfigsTyped JSON holds a bookmark selection or a navigation target under "action",
 * Settings is overwritten with an object whose "action" key is an array of typed entries. The work
 * is a single raw PostgreSQL update in Up. Down is empty, so rolling back leaves the rewritten
 * Settings in place.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250414141407_Migrate_Action_Settings")]
    public partial class Migrate_Action_Settings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Settings is replaced whole, so any keys it held before are lost. When both values
            // exist, the bookmark entry comes first. The bookmark id stays text, and the
            // navigation id stays the string 'other' or is cast to int. A non-numeric value other
            // than 'other' makes the cast fail and aborts the statement. Example: select "b1" with
            // dashboard_change "7" gives
            // {"action":[{"type":"bookmark","id":"b1"},{"type":"navigation","id":7}]}. The WHERE
            // clause means the '[]' branch is never reached, and passing false keeps the statement
            // inside the migration transaction.
            migrationBuilder.Sql(@"update ""DashboardItems""
set ""Settings"" = jsonb_build_object(
        'action',
        (
            case
                when
                    (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }') is not null and
                    (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }') is not null
                    then case
                             when (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }') = 'other'
                                 then jsonb_build_array(
                                     jsonb_build_object('type', 'bookmark', 'id',
                                                        (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }')),
                                     jsonb_build_object('type', 'navigation', 'id', 'other')
                                      )
                             else jsonb_build_array(
                                     jsonb_build_object('type', 'bookmark', 'id',
                                                        (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }')),
                                     jsonb_build_object('type', 'navigation', 'id',
                                                        (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }')::int)
                                  )
                    end
                when (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }') is not null
                    then jsonb_build_array(
                        jsonb_build_object('type', 'bookmark', 'id',
                                           (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }'))
                         )
                when (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }') is not null
                    then case
                             when (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }') = 'other'
                                 then jsonb_build_array(
                                     jsonb_build_object('type', 'navigation', 'id', 'other')
                                      )
                             else jsonb_build_array(
                                     jsonb_build_object('type', 'navigation', 'id',
                                                        (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }')::int)
                                  )
                    end
                else '[]'::jsonb
                end
            )
                 )
where (""GraphConfigsTyped"" #>> '{ action, bookmarks, select }') is not null
   or (""GraphConfigsTyped"" #>> '{ action, navigation, dashboard_change }') is not null;", false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
