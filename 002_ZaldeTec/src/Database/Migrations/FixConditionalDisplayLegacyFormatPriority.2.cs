using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
	[DbContext(typeof(ZaldeTecDatabaseContext))]
	[Migration("20260706065940_FixConditionalDisplayLegacyFormatPriority")]
	public partial class FixConditionalDisplayLegacyFormatPriority : Migration
	{
	}
}
