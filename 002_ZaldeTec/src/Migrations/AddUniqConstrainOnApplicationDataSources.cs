/*
 * Migration that gives each (ApplicationId, DataSourceId) pair in ApplicationDataSources a single
 * row and then enforces this with a unique index. Up first deletes the extra rows, because
 * building a unique index fails while duplicates remain. Down removes only the index.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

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
            // For each pair, the subquery keeps the smallest Id, and the join picks every other
            // row of that pair for deletion. For example, rows 3, 7 and 9 for pair (1, 2) leave
            // row 3. Rows with a null key never match the equality join, so they stay. With
            // suppressTransaction false, this runs inside the migration transaction.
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
               ", suppressTransaction: false);

            // IF NOT EXISTS lets this succeed when an index with this name already exists; the
            // delete above leaves no pair twice, so the index can be unique.
            migrationBuilder.Sql(@"
            CREATE UNIQUE INDEX IF NOT EXISTS ""IX_ApplicationDataSources_ApplicationId_DataSourceId"" 
            ON ""ApplicationDataSources"" (""ApplicationId"", ""DataSourceId"");
            ", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The rows deleted in Up are not restored here.
            migrationBuilder.DropIndex(
                name: "IX_ApplicationDataSources_ApplicationId_DataSourceId",
                table: "ApplicationDataSources");
        }
    }
}
