using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [Migration("20240902151137_Add_UserFilters")]
    [DbContextAttribute(typeof(ZaldeTecDatabaseContext))]
    public partial class Add_UserFilters : Migration
    {
    }
}
