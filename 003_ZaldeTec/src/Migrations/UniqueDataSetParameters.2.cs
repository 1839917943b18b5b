using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTec.DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250828132513_UniqueDataSetParameters")]
    public partial class UniqueDataSetParameters : Migration
    {
    }
}
