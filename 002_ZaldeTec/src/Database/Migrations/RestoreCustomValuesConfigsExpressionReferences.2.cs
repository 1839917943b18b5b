using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260731125712_RestoreCustomValuesConfigsExpressionReferences")]
    public partial class RestoreCustomValuesConfigsExpressionReferences : Migration
    {
    }
}
