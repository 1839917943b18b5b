using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace ZaldeTec.Migrations {
  [DbContext(typeof(ZaldeTecDatabaseContext))]
  [Migration("20251113135414_UpdateColorsGraphConfigs2")]
  public partial class UpdateColorsGraphConfigs2 : Migration {
  }
}
