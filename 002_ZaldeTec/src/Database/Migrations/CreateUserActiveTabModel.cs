using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250424062749_CreateUserActiveTabModel")]
    public partial class CreateUserActiveTabModel : Migration
    {
    }
}
