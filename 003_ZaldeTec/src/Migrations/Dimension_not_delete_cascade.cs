#pragma warning disable 1591

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(DatabaseContext.ZaldeTecDatabaseContext))]
    [Migration("20250602073805_Dimension_not_delete_cascade")]
    public partial class Dimension_not_delete_cascade : Migration
    {
    }
}
