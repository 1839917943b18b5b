/*
 * Declares an Entity Framework Core migration tied to ZaldeTecDatabaseContext by its DbContext
 * attribute, and its Migration attribute id places it among that context's migrations by timestamp
 * prefix.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#nullable disable


using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

using ZaldeTec.DatabaseContext;

#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace ZaldeTec.Migrations
{
    [DbContext(typeof(ZaldeTecDatabaseContext))]
    [Migration("20250904134026_SectionAccessTable_AddLoadSchedulerProperty")]
    public partial class SectionAccessTable_AddLoadSchedulerProperty : Migration
    {
        /// <summary>
        /// Takes no parameters and does nothing, so EF Core's migration tooling can create the
        /// class through a public parameterless constructor.
        /// </summary>
        public SectionAccessTable_AddLoadSchedulerProperty()
        {
        }
    }
}
