/*
 * Migration that gives each dashboard item field used as a conditional format source, and still
 * lacking a FlatDataKey, a generated key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations {
    [DbContext(typeof(DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250207115215_ConditonalFromat_SourceField_FlatDataKey")]
    public class ConditonalFromat_SourceField_FlatDataKey : Migration {
        protected override void Up(MigrationBuilder migrationBuilder) {
            // Keys are UUIDs with hyphens stripped, giving 32 hex characters; formats whose
            // SourceFieldId matches no field pass the left join but update nothing, and the
            // statement runs inside the migration's transaction.
            migrationBuilder.Sql("""
                                 update "DashboardItemFields"
                                 set "FlatDataKey" = replace(gen_random_uuid()::text, '-', '')
                                 from (select "SourceFieldId"
                                       from "ConditionalFormats"
                                                left join "DashboardItemFields" source on "SourceFieldId" = source."Id"
                                       where source."FlatDataKey" is null) as subquery
                                 where "DashboardItemFields"."Id" = subquery."SourceFieldId";
                                 """, suppressTransaction: false);
        }

        /// <summary>
        /// Rollback does nothing, so the generated keys stay.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder) { }
    }
}
