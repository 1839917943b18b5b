using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250721114856_Add_EtlTableTransformation")]
    public partial class Add_EtlTableTransformation : Migration
    {
    }
}
