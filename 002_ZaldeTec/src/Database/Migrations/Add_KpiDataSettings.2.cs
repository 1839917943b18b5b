using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    [Migration("20240923135748_Add_KpiDataSettings")]
    public partial class Add_KpiDataSettings : Migration
    {
    }
}
