using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable 1591

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260211084549_NewAccesses_OwnerId_Fix")]
    public partial class NewAccesses_OwnerId_Fix
    {
    }
}
