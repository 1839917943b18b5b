/*
 * EF Core migration that rewrites the description of the CreateSources security rule with raw SQL;
 * rolling it back leaves the new text in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations;

[DbContextAttribute(typeof(ZaldeTec.Database.DbContext.ZaldeTecDatabaseContext))]
[Migration("20250714140053_UpdateDescriptionInCreateSourcesRule")]
public partial class UpdateDescriptionInCreateSourcesRule : Migration
{
     protected override void Up(MigrationBuilder migrationBuilder)
     {
          // Rows are matched by Name, so every row named CreateSources is updated, and nothing
          // changes if no such row exists.
          migrationBuilder.Sql("""
    update "SecurityRules" as "secRules"
    set "Description" = 'Все пользователи могут создавать подключения'
    where "secRules"."Name" = 'CreateSources'
    """);
     }

     protected override void Down(MigrationBuilder migrationBuilder)
     {
          
     }
}
