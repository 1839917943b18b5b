/*
 * Rolls back this schema migration by dropping the three data-set meta-information tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class AddDataSetMetaInformation :
        Migration
    {
        /// <inheritdoc />
        protected override void Down(
            MigrationBuilder migrationBuilder)
        {
            // The field table is dropped first and the data-set table last, in the order listed
            // here.
            migrationBuilder.DropTable(name: "DataSetFieldMetaInformations");

            migrationBuilder.DropTable(name: "DataSetTableMetaInformations");

            migrationBuilder.DropTable(name: "DataSetMetaInformations");
        }
    }
}
