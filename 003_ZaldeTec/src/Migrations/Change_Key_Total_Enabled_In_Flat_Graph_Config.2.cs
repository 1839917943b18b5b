using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251203142510_Change_Key_Total_Enabled_In_Flat_Graph_Config")]
    public partial class Change_Key_Total_Enabled_In_Flat_Graph_Config : Migration
    {
    }
}
