using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250113121918_Remove_Obsolete_X_Y_Height_Width")]
    public partial class Remove_Obsolete_X_Y_Height_Width : Migration
    {
    }
}
