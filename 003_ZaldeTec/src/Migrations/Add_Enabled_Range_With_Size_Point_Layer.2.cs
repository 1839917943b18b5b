using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250812111353_Add_Enabled_Range_With_Size_Point_Layer")]
    public partial class Add_Enabled_Range_With_Size_Point_Layer : Migration
    {
    }
}
