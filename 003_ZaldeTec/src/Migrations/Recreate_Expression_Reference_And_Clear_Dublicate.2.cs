/*
 * EF Core migration whose Up runs one raw SQL batch that drops a table and removes duplicate
 * SystemRoleObject rows. Down is empty, so rolling back restores neither.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250808081256_Recreate_Expression_Reference_And_Clear_Dublicate")]
    public partial class Recreate_Expression_Reference_And_Clear_Dublicate : Migration
    {
        /// <summary>
        /// IF EXISTS lets this step succeed whether or not the table is present.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
			// A type-14 row is deleted when another row with the same role and instance has a
			// smaller id, of any type. Example: ids 5, 9 and 12 leave only 5.
			migrationBuilder.Sql(
                """
                DROP TABLE IF EXISTS public."ExpressionRefence";
                
                 Delete From
                   SystemRoleObject AS sro1
                   using SystemRoleObject as sro2
                 where sro1.ObjectType=14 and sro1.SystemRoleId=sro2.SystemRoleId AND sro1.ObjectInstanceId=sro2.ObjectInstanceId
                   and sro1.SystemRoleObjectId>sro2.SystemRoleObjectId
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
