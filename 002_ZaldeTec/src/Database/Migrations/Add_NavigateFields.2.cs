using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Database.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250520124611_Add_NavigateFields")]
public partial class Add_NavigateFields : Migration {
}
