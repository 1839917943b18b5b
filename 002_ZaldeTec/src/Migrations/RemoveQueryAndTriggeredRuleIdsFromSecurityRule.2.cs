#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable CA2259 // Use correct return type, Remove DB nullable hack after the bug has been fixed in EF Core: https://github.com/dotnet/efcore/issues/23222
#pragma warning restore CA1814 // Prefer jagged arrays over multidimensional

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20260312090141_RemoveQueryAndTriggeredRuleIdsFromSecurityRule")]
    public partial class RemoveQueryAndTriggeredRuleIdsFromSecurityRule : Migration
    {
    }
}
