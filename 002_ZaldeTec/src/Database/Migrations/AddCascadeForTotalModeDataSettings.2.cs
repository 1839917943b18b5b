using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20251017091506_AddCascadeForTotalModeDataSettings")]
    public partial class AddCascadeForTotalModeDataSettings : Migration
    {
    }
}
