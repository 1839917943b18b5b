using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250808081256_Recreate_Expression_Reference_And_Clear_Dublicate")]
    public partial class Recreate_Expression_Reference_And_Clear_Dublicate : Migration
    {
    }
}
