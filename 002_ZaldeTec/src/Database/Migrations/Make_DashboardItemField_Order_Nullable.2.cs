using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    public partial class Make_DashboardItemField_Order_Nullable : Migration
    {
    }
}
