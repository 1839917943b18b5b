using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251118150519_FixExplorationsFlatKeys")]
    public partial class FixExplorationsFlatKeys : Migration
    {
    }
}
