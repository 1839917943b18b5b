/*
 * Declares an Entity Framework Core migration bound by its attributes to ZaldeTecDatabaseContext
 * and a migration id, giving it an empty public parameterless constructor.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

#nullable disable

namespace ZaldeTec.Database.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251023095234_Change_CustomValuesConfig_ExpressionId_to_nullable")]
    public partial class Change_CustomValuesConfig_ExpressionId_to_nullable : Migration
    {
        /// <summary>
        /// The constructor takes no arguments and sets nothing beyond what the Migration base
        /// constructor does.
        /// </summary>
        public Change_CustomValuesConfig_ExpressionId_to_nullable()
        {
        }
    }
}
