/*
 * Registers an Entity Framework Core migration for the ZaldeTec database context; the Migration
 * attribute supplies the identifier EF Core uses to order and record it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using ZaldeTec.DatabaseContext;

#nullable disable

namespace ZaldeTec.Migrations;

[DbContext(typeof(ZaldeTecDatabaseContext))]
[Migration("20250618140908_ChangeUserActivityModel")]
public partial class ChangeUserActivityModel : Migration
{
    /// <summary>
    /// Runs only the base Migration constructor and adds nothing.
    /// </summary>
    public ChangeUserActivityModel()
    {

    }
}
