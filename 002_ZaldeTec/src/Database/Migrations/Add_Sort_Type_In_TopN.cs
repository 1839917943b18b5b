/*
 * Adds a non-null integer SortType column to DashboardItemTopN and fills it from each owning
 * dashboard item's JSON configuration; Down drops it again.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250925113114_Add_Sort_Type_In_TopN")]
    public partial class Add_Sort_Type_In_TopN : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 lets the NOT NULL column be added to existing rows; rows the update
            // below cannot match keep 0.
            migrationBuilder.AddColumn<int>(
                name: "SortType",
                table: "DashboardItemTopN",
                type: "integer",
                nullable: false,
                defaultValue: 0);
            // Each TopN row is joined through its field to the item, whose
            // data_top.properties.sort value is compared case-insensitively: "asc" gives 0, while
            // "desc", any other value or a missing key gives 1.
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
            // Stored values are lost here; running Up again recomputes them from the JSON.
            migrationBuilder.DropColumn(
                name: "SortType",
                table: "DashboardItemTopN");
        }
    }
}
