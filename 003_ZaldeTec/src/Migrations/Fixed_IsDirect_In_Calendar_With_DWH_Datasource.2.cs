using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251106134936_Fixed_IsDirect_In_Calendar_With_DWH_Datasource")]
    public partial class Fixed_IsDirect_In_Calendar_With_DWH_Datasource : Migration
    {
    }
}
