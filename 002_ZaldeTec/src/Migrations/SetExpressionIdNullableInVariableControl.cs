using Microsoft.EntityFrameworkCore.Migrations;


#nullable disable

namespace ZaldeTec.Migrations
{
	/// <inheritdoc />
	[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
	[Migration("20260216122820_SetExpressionIdNullableInVariableControl")]
	public partial class SetExpressionIdNullableInVariableControl : Migration
	{
		
	}
}
