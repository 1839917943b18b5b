using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250806150301_Delete_Duplicate_Button_View_Settings")]
    public partial class Delete_Duplicate_Button_View_Settings : Migration
    {
    }
}
