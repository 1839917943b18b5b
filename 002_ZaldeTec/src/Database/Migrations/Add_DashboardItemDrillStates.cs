/*
 * Declares an Entity Framework Core migration tied to ZaldeTecDatabaseContext by its DbContext
 * attribute and identified by the id in its Migration attribute.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;




#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace ZaldeTec.Database.Migrations
{
  [DbContext(typeof(ZaldeTecDatabaseContext))]
  [Migration("20240925152856_Add_DashboardItemDrillStates")]
  public partial class Add_DashboardItemDrillStates : Migration
  {
    /// <summary>
    /// Parameterless constructor with no body, so EF Core can instantiate the migration without
    /// arguments.
    /// </summary>
    public Add_DashboardItemDrillStates()
    {
    }
  }
}
