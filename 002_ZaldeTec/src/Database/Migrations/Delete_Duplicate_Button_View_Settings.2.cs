using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Delete_Duplicate_Button_View_Settings : Migration
    {
    }
}
