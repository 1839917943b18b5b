using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Managers.Utils;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250402125213_ApplicationView_Add_Link_Themes")]
    public partial class ApplicationView_Add_Link_Themes : Migration
    {
    }
}
