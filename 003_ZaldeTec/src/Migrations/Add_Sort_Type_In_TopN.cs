/*
 * Adds an integer SortType column to DashboardItemTopN and fills it from each linked dashboard
 * item's JSON configuration, using PostgreSQL syntax; Down drops the column again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250925113114_Add_Sort_Type_In_TopN")]
    public partial class Add_Sort_Type_In_TopN : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with default 0, so every existing row holds a value before the backfill
            // below overwrites it.
            migrationBuilder.AddColumn<int>(
                name: "SortType",
                table: "DashboardItemTopN",
                type: "integer",
                nullable: false,
                defaultValue: 0);
            
            // Reads data_top.properties.sort from the item's config case-insensitively, so "ASC"
            // gives 0 and "Desc" gives 1; rows whose field has no matching dashboard item are not
            // updated and keep 0.
            migrationBuilder.Sql(@"
                update ""DashboardItemTopN"" topn
                set ""SortType"" = case
                    when (cfg -> 'data_top' -> 'properties' ->> 'sort') ilike 'asc' then 0
                    when (cfg -> 'data_top' -> 'properties' ->> 'sort') ilike 'desc' then 1
                    else 1 -- по умолчанию Desc
                end
                from ""DashboardItemFields"" f
                join ""DashboardItems"" i on f.""DashboardItemId"" = i.""Id""
                left join lateral (select i.""DataConfigsAdditionalTyped"" as cfg) x on true
                where f.""Id"" = topn.""DashboardItemFieldId"";
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards the backfilled values; running Up again recomputes them
            // from the config.
            migrationBuilder.DropColumn(
                name: "SortType",
                table: "DashboardItemTopN");
        }
    }
}
