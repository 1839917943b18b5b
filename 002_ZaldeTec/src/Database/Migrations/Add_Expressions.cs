using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20240801125900_Add_Expressions")]
    public partial class Add_Expressions : Migration
    {
    }
}
