/*
 * Renumbers the Target column of every ConditionalFormats row with raw SQL, with Up and Down as
 * mirror mappings.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof (ZaldeTecDatabaseContext))]
[Migration("20250213144402_ConditionalFormats_Target")]
public class ConditionalFormats_Target :  Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // A single CASE reads each row's old value, so 0 becomes 1 without then chaining on to 3;
        // the else branch keeps all other values.
        migrationBuilder.Sql(@"    update ""ConditionalFormats""
    set ""Target"" = case ""Target""
        when 0 then 1
        when 1 then 3
        else ""Target""
    end;");
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
        // Maps 1 back to 0 and 3 back to 1 in the same single pass.
        migrationBuilder.Sql(@"    update ""ConditionalFormats""
    set ""Target"" = case ""Target""
        when 1 then 0
        when 3 then 1
        else ""Target""
    end;");
    }
}
