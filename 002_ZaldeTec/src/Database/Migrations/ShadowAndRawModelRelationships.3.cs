using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20250716075510_ShadowAndRawModelRelationships")]
    public partial class ShadowAndRawModelRelationships : Migration
    {

    }
}
