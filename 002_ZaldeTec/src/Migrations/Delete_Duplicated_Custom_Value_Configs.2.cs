using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251112133635_Delete_Duplicated_Custom_Value_Configs")]
    /// <inheritdoc />
    public partial class Delete_Duplicated_Custom_Value_Configs : Migration
    {
    }
}
