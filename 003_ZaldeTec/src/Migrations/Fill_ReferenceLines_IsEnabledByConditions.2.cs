using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251211162152_Fill_ReferenceLines_IsEnabledByConditions")]
public partial class Fill_ReferenceLines_IsEnabledByConditions : Migration { }
