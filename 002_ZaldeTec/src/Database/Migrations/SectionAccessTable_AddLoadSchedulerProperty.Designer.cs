using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904134026_SectionAccessTable_AddLoadSchedulerProperty")]
    public partial class SectionAccessTable_AddLoadSchedulerProperty : Migration
    {
    }
}
