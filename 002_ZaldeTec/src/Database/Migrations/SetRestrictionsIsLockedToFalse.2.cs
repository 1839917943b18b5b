#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Internal;

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260415144916_SetRestrictionsIsLockedToFalse")]
    public partial class SetRestrictionsIsLockedToFalse : Migration
    {
    }
}
