using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    public partial class RefactorConditionalFormatAndDisplayTables : Migration
    {
    }
}
