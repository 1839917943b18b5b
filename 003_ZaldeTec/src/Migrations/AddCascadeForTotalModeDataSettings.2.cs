#pragma warning disable CS8981
namespace ZaldeTec.Migrations;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.DatabaseContext;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251017091506_AddCascadeForTotalModeDataSettings")]
public partial class AddCascadeForTotalModeDataSettings : Migration {
}
