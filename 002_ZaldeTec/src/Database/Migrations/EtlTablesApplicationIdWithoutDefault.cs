using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// "EtlTables"."ApplicationId" (only section access tables have one) kept the default 0 of the former
    /// "SectionAccessTables" column when EtlTableToTPH made it nullable, so every data set row, inserted without it,
    /// got 0 and broke FK_EtlTables_Applications_ApplicationId; without a default data sets get null, as the model has it.
    /// </summary>
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20261214000021_EtlTablesApplicationIdWithoutDefault")]
    public partial class EtlTablesApplicationIdWithoutDefault : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"ALTER TABLE ""EtlTables"" ALTER COLUMN ""ApplicationId"" DROP DEFAULT;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.Sql(@"ALTER TABLE ""EtlTables"" ALTER COLUMN ""ApplicationId"" SET DEFAULT 0;");
        }
    }
}
