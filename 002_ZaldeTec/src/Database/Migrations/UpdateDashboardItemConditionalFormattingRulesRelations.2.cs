using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250826055444_UpdateDashboardItemConditionalFormattingRulesRelations")]
    public partial class UpdateDashboardItemConditionalFormattingRulesRelations : Migration
    {
    }
}
