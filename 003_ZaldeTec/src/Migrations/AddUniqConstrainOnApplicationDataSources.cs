/*
 * EF Core migration that deduplicates ApplicationDataSources by (ApplicationId, DataSourceId) and
 * then adds a unique index over that pair; Down removes only the index.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251202081126_AddUniqConstrainOnApplicationDataSources")]
    public partial class AddUniqConstrainOnApplicationDataSources : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The subquery takes the lowest Id for each pair, and every other row with that pair
            // is deleted. For example, Ids 5, 9 and 12 sharing a pair leave only 5. Rows with a
            // null in either column never match the join and are kept.
            migrationBuilder.Sql(@"
                delete from ""ApplicationDataSources""
                where ""Id"" in (
                    select all_appds.""Id"" from public.""ApplicationDataSources"" all_appds
                        join (select ""ApplicationId"", ""DataSourceId"", min(""Id"") as id_for_save
                                    from public.""ApplicationDataSources""
                                    group by ""ApplicationId"", ""DataSourceId"")
                            dublicates
                                on dublicates.""ApplicationId"" = all_appds.""ApplicationId""
                                and dublicates.""DataSourceId"" = all_appds.""DataSourceId""
                                and all_appds.""Id"" <> dublicates.id_for_save)
               ");
            // This runs after the delete because a unique index cannot be built while duplicate
            // pairs remain.
            migrationBuilder.CreateIndex(
                name: "IX_ApplicationDataSources_ApplicationId_DataSourceId",
                table: "ApplicationDataSources",
                columns: ["ApplicationId", "DataSourceId"],
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The deleted duplicate rows are not restored.
            migrationBuilder.DropIndex(
                name: "IX_ApplicationDataSources_ApplicationId_DataSourceId",
                table: "ApplicationDataSources");
        }
    }
}
