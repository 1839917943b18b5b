using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;


namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20241106115446_AddExpressionFieldReferences")]
    public partial class AddExpressionFieldReferences : Migration
    {
    }
}
