using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260720085726_FixCalendarConditionalDisplay")]
    public partial class FixCalendarConditionalDisplay : Migration
    {
    }
}
