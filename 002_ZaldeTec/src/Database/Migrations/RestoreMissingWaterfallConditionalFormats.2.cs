using ZaldeTec.Database.Extensions;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(DbContext.ZaldeTecDatabaseContext))]
    [Migration("20260709114427_RestoreMissingWaterfallConditionalFormats")]
    public partial class RestoreMissingWaterfallConditionalFormats : Migration
    {
    }
}
