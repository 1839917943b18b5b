using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    using Microsoft.EntityFrameworkCore.Migrations;

    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250213144402_ConditionalFormats_Target")]
    public partial class ConditionalFormats_Target : Migration
    {
    }
}
