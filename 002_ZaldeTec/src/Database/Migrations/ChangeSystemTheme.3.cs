using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class ChangeSystemTheme : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
