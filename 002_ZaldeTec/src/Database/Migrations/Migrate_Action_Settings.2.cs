#pragma warning disable CS8618, CS8625, CA1014
namespace ZaldeTec.Database.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using ZaldeTec.Database.DbContext;


    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250414141407_Migrate_Action_Settings")]
    public partial class Migrate_Action_Settings : Migration
    {
    }
}
#pragma warning restore CS8618, CS8625, CA1014
