/*
 * Declares an EF Core migration for ZaldeTecDatabaseContext; the attributes bind this partial
 * class to that context and give the identifier EF Core uses to order and record it.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20251224095225_Add_Cf_Expressions_In_ExpressionFieldReferences")]
    public partial class Add_Cf_Expressions_In_ExpressionFieldReferences : Migration
    {
        /// <summary>
        /// The empty parameterless constructor adds no setup beyond the base Migration class.
        /// </summary>
        public Add_Cf_Expressions_In_ExpressionFieldReferences()
        {
        }
    }
}
