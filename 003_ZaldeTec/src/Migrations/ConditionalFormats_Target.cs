/*
 * Entity Framework Core migration that renumbers ConditionalFormats.Target in place: Up turns
 * stored 0 into 1 and 1 into 3, and Down reverses this.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250213144402_ConditionalFormats_Target")]
    public partial class ConditionalFormats_Target : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One CASE reads each row's old value once, so a 0 becomes 1 without then becoming 3;
            // other values stay unchanged.
            migrationBuilder.Sql(
                "    update \"ConditionalFormats\"\n" +
                "    set \"Target\" = case \"Target\"\n" +
                "        when 0 then 1\n" +
                "        when 1 then 3\n" +
                "        else \"Target\"\n" +
                "    end;");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Inverse mapping in one pass: 1 returns to 0, 3 to 1.
            migrationBuilder.Sql(
                "    update \"ConditionalFormats\"\n" +
                "    set \"Target\" = case \"Target\"\n" +
                "        when 1 then 0\n" +
                "        when 3 then 1\n" +
                "        else \"Target\"\n" +
                "    end;");
        }
    }
}
