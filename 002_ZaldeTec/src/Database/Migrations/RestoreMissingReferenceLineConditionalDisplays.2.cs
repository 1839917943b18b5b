using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260707113500_RestoreMissingReferenceLineConditionalDisplays")]
    public partial class RestoreMissingReferenceLineConditionalDisplays : Migration
    {
    }
}
