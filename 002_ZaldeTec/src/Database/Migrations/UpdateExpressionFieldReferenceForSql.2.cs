using System.Text.Json;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Core.Models.ETL;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations;

/// <inheritdoc />
[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20251031123346_UpdateExpressionFieldReferenceForSql")]
public partial class UpdateExpressionFieldReferenceForSql : Migration {}
